/*
 * Holds mutable overrides for pairing, encryption and bonding behaviour, each kept in a backing
 * field and logged at Info level with an Override marker whenever its setter runs. The constructor
 * writes the defaults straight into the fields, so they are neither validated nor logged, and
 * TestMode, SecureConnectionsOnly and the event keep their type defaults. The minimum and maximum
 * key size setters both enforce the 7 to 16 range and require the minimum not to exceed the
 * maximum, so the order in which a caller sets them matters.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.SMP;
using Syvonor.Logging;
using Syvonor.SMP;

namespace Syvonor.CPD.Internal
{
    public class SecurityTestSettings
    {
        /// <summary>
        /// This property is expression-bodied, so the logger is fetched from LogManager on each
        /// access rather than held in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<SecurityTestSettings>();

        private bool _testMode;

        /// <summary>
        ///  TestMode is a setting used to test a bond with a false MIC value.
        /// </summary>
        public bool TestMode
        {
            get
            {
                return _testMode;
            }
            set
            {
                // Like every other setter here, this one logs even when the new value equals the
                // old one.
                _testMode = value;
                Logger.Info("*** Override: TestMode has been changed to {0} ***", _testMode);
            }
        }

        private int _minKeySize;

        public int MinKeySize
        {
            get
            {
                return _minKeySize;
            }
            set
            {
                // Out-of-range values throw ArgumentOutOfRangeException and values above the
                // current maximum throw ArgumentException; either way the stored minimum is
                // unchanged. Example: with the range at 10..12, setting 14 fails until MaxKeySize
                // is raised first.
                if ((value < 7) || (value > 16))
                    throw new ArgumentOutOfRangeException("value", "Must be between 7 and 16");
                else if (value > _maxKeySize)
                    throw new ArgumentException("MinKeySize must be less or equal to MaxKeySize");
                else
                {
                    _minKeySize = value;
                    Logger.Info("*** Override: Encryption Min Key Size has been changed to {0} ***",
                                _minKeySize);
                }
            }
        }

        private int _maxKeySize;

        public int MaxKeySize
        {
            get
            {
                return _maxKeySize;
            }
            set
            {
                // Mirror of the minimum check: a value below the current minimum fails, so
                // narrowing from 10..12 to 7..8 needs MinKeySize set to 7 before MaxKeySize is set
                // to 8.
                if ((value < 7) || (value > 16))
                    throw new ArgumentOutOfRangeException("value", "Must be between 7 and 16");
                else if (_minKeySize > value)
                    throw new ArgumentException("MinKeySize must be less or equal to MaxKeySize");
                else
                {
                    _maxKeySize = value;
                    Logger.Info("*** Override: Encryption Max Key Size has been changed to {0} ***",
                                _maxKeySize);
                }
            }
        }

        /// <summary>
        /// Nullable, so the default of null is distinct from both true and false.
        /// </summary>
        private bool? _requestMITMOverride;

        /// <summary>
        ///  This setting overrides final selection of RequestMITM
        /// </summary>
        public bool? RequestMITMOverride
        {
            get
            {
                return _requestMITMOverride;
            }
            set
            {
                _requestMITMOverride = value;
                Logger.Info("*** Override: Request MITM Override has been changed to {0} ***",
                            _requestMITMOverride);
            }
        }

        private bool _requestBonding;

        public bool RequestBonding
        {
            get
            {
                return _requestBonding;
            }
            set
            {
                _requestBonding = value;
                Logger.Info("*** Override: Request Bonding Flags has been changed to {0} ***",
                            _requestBonding);
            }
        }

        private bool _scOnly;

        public bool SecureConnectionsOnly
        {
            get
            {
                return _scOnly;
            }
            set
            {
                _scOnly = value;
                Logger.Info("*** Override: Secure Connections Only Flags has been changed to {0} ***",
                            _scOnly);
            }
        }

        private bool _doStartEncryption;

        public bool DoStartEncryption
        {
            get
            {
                return _doStartEncryption;
            }
            set
            {
                _doStartEncryption = value;
                Logger.Info("*** Override: DoStartEncryption has been changed to {0} ***",
                            _doStartEncryption);
            }
        }

        /// <summary>
        ///  A flag indicating whether Ltk Enc Key should be sent in the KeyExchange info
        /// </summary>
        private bool _initiatorEncKeyDistribution;

        public bool InitiatorEncKeyDistribution
        {
            get
            {
                return _initiatorEncKeyDistribution;
            }
            set
            {
                _initiatorEncKeyDistribution = value;
                Logger.Info("*** Override: InitiatorEncKeyDistribution has been changed to {0} ***",
                            _initiatorEncKeyDistribution);
            }
        }

        /// <summary>
        ///  Default Capabilities for the bond
        /// </summary>
        private IoCapabilities _capabilities;

        public IoCapabilities Capabilities
        {
            get
            {
                return _capabilities;
            }
            set
            {
                _capabilities = value;
                Logger.Info("*** Override: DefaultCapabilities has been changed to {0} ***",
                            _capabilities);
            }
        }

        /// <summary>
        ///  Oob Data flags for the bond
        /// </summary>
        private OobDataFlags _oobDataFlags;

        public OobDataFlags OobDataFlags
        {
            get
            {
                return _oobDataFlags;
            }
            set
            {
                _oobDataFlags = value;
                Logger.Info("*** Override: OobDataFlags has been changed to {0} ***",
                            _oobDataFlags);
            }
        }

        /// <summary>
        /// An AutoResetEvent on which the user code can wait after calling
        /// PairingRequest and before calling PairingConfirm.
        /// </summary>
        private AutoResetEvent _afterRequestBeforeConfirmEvent;

        /// <summary>
        /// The event is stored as given and is not created or reset here; an AutoResetEvent
        /// releases one waiter per Set and then resets itself.
        /// </summary>
        public AutoResetEvent AfterRequestBeforeConfirmEvent
        {
            get
            {
                return _afterRequestBeforeConfirmEvent;
            }
            set
            {
                _afterRequestBeforeConfirmEvent = value;
                // Only whether an event is set is logged, not the object itself.
                Logger.Info("*** Override: AfterRequestBeforeConfirmEvent has been changed to {0} ***",
                            _afterRequestBeforeConfirmEvent == null ? "<not set>" : "<set>");
            }
        }

        /// <summary>
        /// Flag to enable writing to all descriptors interested in receiving notify
        /// messages.
        /// </summary>
        private bool _enableAllDescriptors;

        public bool EnableAllDescriptors
        {
            get
            {
                return _enableAllDescriptors;
            }
            set
            {
                _enableAllDescriptors = value;
                Logger.Info("*** Override: EnableAllDescriptors has been changed to {0} ***",
                            _enableAllDescriptors);
            }
        }

        /// <summary>
        /// Flag to attempt to restore PC bonds to peer bonds.
        /// The default is true.
        /// </summary>
        public bool PerformBondingRestoreBondIfPossible
        {
            get
            {
                return _performBondingRestoreBondIfPossible;
            }
            set
            {
                _performBondingRestoreBondIfPossible = value;
                Logger.Info("*** Override: PerformBondingRestoreBondIfPossible has been changed to {0} ***",
                            _performBondingRestoreBondIfPossible);
            }
        }
        /// <summary>
        /// Declared after its property, unlike the other backing fields; the constructor sets it to
        /// true.
        /// </summary>
        private bool _performBondingRestoreBondIfPossible;

        public SecurityTestSettings()
        {
            // Set Defaults
            _minKeySize = 7;
            // The defaults span the whole allowed 7..16 range, so either bound can be moved inward
            // first without tripping the ordering check.
            _maxKeySize = 16;
            // Capabilities and OOB flags start at their no-I/O and OOB-not-present values, bonding
            // and start-encryption requests are on, and descriptor enabling and initiator key
            // distribution are off.
            _capabilities = IoCapabilities.NoInputNoOutput;
            _requestBonding = true;
            _oobDataFlags = OobDataFlags.OobAuthNotPresent;
            _requestMITMOverride = null;
            _enableAllDescriptors = false;
            _initiatorEncKeyDistribution = false;
            _doStartEncryption = true;
            _performBondingRestoreBondIfPossible = true;
        }

        /// <summary>
        /// Lists test mode, key sizes, bonding, capabilities, OOB flags, whether the event is set,
        /// start-encryption and initiator key distribution; the MITM override and the Secure
        /// Connections Only, descriptor and bond-restore settings are not included.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"TestMode: {TestMode}, MinKeySize: {MinKeySize}, MaxKeySize: {MaxKeySize}, RequestBonding: {RequestBonding}, " +
                   $"Capabilities: {Capabilities}, OobDataFlags: {OobDataFlags}, " +
                   $"Using AfterRequestBeforeConfirmEvent: {(AfterRequestBeforeConfirmEvent != null ? "Yes" : "No")}, DoStartEncryption: {DoStartEncryption}, " +
                   $"InitiatorEncKeyDistribution: {InitiatorEncKeyDistribution}";
        }
    }
}
