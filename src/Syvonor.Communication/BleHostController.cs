/*
 * Bundles the HCI, ATT, GAP, security-manager and air-link layers behind one controller object,
 * and checks that the air link is compatible before handing out most of them.
 * ConnectAndInitializeAsync stops any running HCI reader, initializes the HCI layer and then
 * starts the security manager when initialization succeeds and the feature flag is on. Address
 * helpers generate static, resolvable or non-resolvable random addresses, and one of them also
 * writes the address to the controller over HCI. Dispose runs CloseDownAsync synchronously, which
 * issues an HCI reset only when the air link, options and device all allow it.
 */
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core;
using Syvonor.CPD;
using Syvonor.GAP;
using Syvonor.HCI;
using Syvonor.Logging;
using Syvonor.SMP;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Domain;
using Syvonor.NoahLink;

namespace Syvonor.Communication
{
    /// <summary>
    /// All collaborators come in through the constructor and are held read-only, so a controller is
    /// bound to one set of layers for its whole lifetime.
    /// </summary>
    public class BleHostController : IBleHostController
    {
        private readonly IHciLayer _hciLayer;
        private readonly NibelungOptions _options;
        private readonly IHciEvents _hciEvents;
        private readonly IAttLayer _att;
        private readonly IGapLayer _gap;
        private readonly ISecurityManager _securityManager;
        private readonly long _objectId;
        private bool _disposed;
        private readonly IAirLink _airLink;
        /// <summary>
        /// The logger is looked up through LogManager on every access rather than cached in a
        /// field.
        /// </summary>
        private static ILogger Logger { get { return LogManager.GetLogger<BleHostController>(); } }

        public BleHostController(IHciLayer hciLayer, IHciEvents hciEvents, IAttLayer attLayer, IGapLayer gapLayer, IAirLink airLink, ISecurityManager securityManager, NibelungOptions options)
        {
            // The object id appears in the construction and dispose lifetime log lines, so both
            // entries for one instance can be matched.
            _objectId = GlobalObjectId.GetObjectId(this);
            Logger.LogLifetimeApiCall("BleHostController() : 0x{0:X4}", _objectId);
            _hciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
            _hciEvents = hciEvents ?? throw new ArgumentNullException(nameof(hciEvents));
            _att = attLayer ?? throw new ArgumentNullException(nameof(attLayer));
            _gap = gapLayer ?? throw new ArgumentNullException(nameof(gapLayer));
            _airLink = airLink ?? throw new ArgumentNullException(nameof(airLink));
            _securityManager = securityManager ?? throw new ArgumentNullException(nameof(securityManager));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // The creation counter is only incremented after every null check has passed, so a
            // constructor that throws is not counted.
            NibelungGlobalCounters.Controller.Create++;
            Logger.Debug("Instantiating {0}()", GetType().Name);
        }

        public bool Disposed { get { return _disposed; } }



        /// <summary>
        /// This getter must stay unchecked because VerifyHciAvailable reads AirLink itself, and
        /// checking here would recurse.
        /// </summary>
        public IAirLink AirLink
        {
            [DebuggerStepThrough]
            get { return _airLink; }
        }

        public IGapLayer Gap
        {
            [DebuggerStepThrough]
            get
            {
                // Throws HciException instead of returning the layer when the air link reports it
                // is not compatible, as do the Att, Hci, SecurityManager and HciEvents getters
                // below.
                VerifyHciAvailable();
                return _gap;
            }
        }

        public IAttLayer Att
        {
            [DebuggerStepThrough]
            get
            {
                VerifyHciAvailable();
                return _att;
            }
        }

        public IHciLayer Hci
        {
            [DebuggerStepThrough]
            get
            {
                VerifyHciAvailable();
                return _hciLayer;
            }
        }

        public ISecurityManager SecurityManager
        {
            [DebuggerStepThrough]
            get
            {
                VerifyHciAvailable();
                return _securityManager;
            }
        }

        public IHciEvents HciEvents
        {
            [DebuggerStepThrough]
            get
            {
                VerifyHciAvailable();
                return _hciEvents;
            }
        }

        public NibelungOptions Options
        {
            [DebuggerStepThrough]
            get
            {
                return _options;
            }
        }

        #region Connect And Initalize


        /// <summary>
        /// Returns the result of the HCI initialization. The security manager is only started when
        /// that result is true and the SecurityManager feature flag is set.
        /// </summary>
        public virtual async Task<bool> ConnectAndInitializeAsync(CancellationToken cancellationToken)
        {
            Logger.LogLifetimeApiCall("ConnectAndInitialize() begin : 0x{0:X4}", _objectId);
            var timer = Stopwatch.StartNew();
            NibelungGlobalCounters.ConnectAndInitialize++;

            // A reader left running from an earlier connection is stopped first, so initialization
            // starts from a stopped reader.
            if (_hciLayer.IsReaderRunning)
                _hciLayer.StopReader();

            var ret = await _hciLayer.InitializeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // Going through the SecurityManager property rather than the field means Start is
            // preceded by the air-link compatibility check and can throw HciException.
            if (ret && _options.AreFeaturesEnabled(FeatureFlags.SecurityManager))
                SecurityManager.Start();
            else
                Logger.Debug("Security Manager not enabled");
            Logger.Debug("ConnectAndInitialize() end : {0} (total {1} ms)", ret, timer.ElapsedMilliseconds);
            return ret;
        }

        #endregion Connect And Initalize

        #region Helpers


        /// <summary>
        /// A failed address read throws HciException. A false result therefore only means the
        /// controller returned an address that IsValidAddress rejects.
        /// </summary>
        public async Task<bool> IsValidBluetoothAddressAsync(CancellationToken cancellationToken)
        {
            Logger.LogApiCall("IsValidBluetoothAddress()");
            VerifyHciAvailable();
            var response = await Hci.ReadBluetoothControllerAddressAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (!response.IsSuccess)
            {
                throw new HciException("ReadBluetoothControllerAddress failed: {0}",
                response.StatusMessage);
            }
            return response.BdAddr.IsValidAddress();
        }

        /// <summary>
        /// Generates the address with GenerateRandomBtAddress, sends it to the controller with
        /// LeSetRandomAddressAsync, and returns the same address to the caller.
        /// </summary>
        public async Task<Address> GenerateAndSetRandomBluetoothAddressAsync(byte[] irk, CancellationToken cancellationToken)
        {
            // The key must be null or exactly IdentityResolvingKeyLenBytes long. For example, a
            // 15-byte array throws ArgumentException before anything is logged or sent.
            if (irk != null && irk.Length != SecurityHelpers.IdentityResolvingKeyLenBytes)
                throw new ArgumentException("Must be null or 128 bits/16 bytes", nameof(irk));
            if (Logger.IsApiLogEnabled())
            {
                // The key bytes are only formatted when API logging is enabled, so the
                // buffer-to-string work is skipped otherwise.
                Logger.LogApiCall("GenerateAndSetRandomBluetoothAddress({0})", irk == null ? string.Empty : LoggingHelpers.DebugBufferToString(irk));
            }
            VerifyHciAvailable();
            Address randomAddress = GenerateRandomBtAddress(irk);
            await Hci.LeSetRandomAddressAsync(randomAddress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return randomAddress;
        }

        /// <summary>
        /// Pure generation with no HCI traffic and no compatibility check. A null key yields a
        /// static random address, and a 16-byte key yields a resolvable private address derived
        /// from it.
        /// </summary>
        public Address GenerateRandomBtAddress(byte[] irk)
        {
            if (irk != null && irk.Length != SecurityHelpers.IdentityResolvingKeyLenBytes)
                throw new ArgumentException("Must be null or 128 bits/16 bytes", nameof(irk));
            if (Logger.IsApiLogEnabled())
            {
                Logger.LogApiCall("GenerateRandomBtAddress({0})", irk == null ? string.Empty : LoggingHelpers.DebugBufferToString(irk));
            }

            if (irk == null)
            {
                var randomAddress = SecurityAddressHelpers.GenerateStaticRandomAddress();
                Logger.Debug("GenerateStaticRandomAddress() returns {0}", randomAddress);
                return randomAddress;
            }

            var rpa = SecurityAddressHelpers.GenerateResolvableRandomAddress(irk);
            Logger.Debug("GenerateResolvableRandomAddress(irk) returns {0}", rpa);
            return rpa;
        }

        /// <summary>
        /// Needs no key and sends nothing to the controller. The generated address is only returned
        /// and logged.
        /// </summary>
        public Address GenerateNonResolvablePrivateAddress()
        {
            if (Logger.IsApiLogEnabled())
            {
                Logger.LogApiCall("GenerateNonResolvablePrivateAddress()");
            }
            var rpa = SecurityAddressHelpers.GenerateNonResolvablePrivateAddress();
            Logger.Debug("GenerateNonResolvablePrivateAddress() returns {0}", rpa);
            return rpa;
        }

        #endregion Helpers


        /// <summary>
        /// The compatibility rule used by the layer getters and helpers. Derived classes may
        /// override it.
        /// </summary>
        protected virtual void VerifyHciAvailable()
        {
            if (!AirLink.IsCompatibleAirLink)
                throw new HciException("HCI is not available on this Airlink");
        }


        /// <summary>
        /// The reset is sent only when the air link is compatible, the NoHciData feature is not set
        /// and the device reports it is initialized.
        /// </summary>
        protected virtual async Task CloseDownAsync(CancellationToken cancellationToken)
        {
            if (AirLink.IsCompatibleAirLink && !_options.EnabledFeatures.HasFlag(FeatureFlags.NoHciData) && AirLink.Device.IsInitialized)
            {
                var timer = Stopwatch.StartNew();
                // Any exception from the reset is swallowed so that disposal still completes and
                // the elapsed time is still logged.
                try
                {
                    await _hciLayer.ResetAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception)
                {
                    // ignore inner exception
                }
                Logger.Debug($"CloseDown HCI Reset done: {timer.Elapsed.TotalMilliseconds} ms");
            }
        }



        /// <summary>
        /// Only the disposing path does work. The flag is set before close-down, so a second call,
        /// or one made during close-down, returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                Logger.LogLifetimeApiCall("BleHostController Dispose() : 0x{0:X4}", _objectId);
                NibelungGlobalCounters.Controller.Close++;
                try
                {
                    // Blocks on the asynchronous close-down without a cancellation token. Failures
                    // are logged and not rethrown, and this includes the AggregateException that
                    // Wait raises.
                    CloseDownAsync(default(CancellationToken)).Wait();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Exception in CloseDown ({0})", e.Message);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
