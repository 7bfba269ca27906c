/*
 * Collects the options for one bonding attempt: IO capabilities, key size limits, OOB flags,
 * encryption and Secure Connections switches, and optional passcode, IRK, local address and
 * PairingAgent. The constructor sets the common defaults, and every property can be set freely
 * afterwards. The setters store values as given, apart from Passcode, which folds an empty string
 * into null. ToString dumps the options through ApiLoggingHelpers while hiding the passcode and
 * IRK contents.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Syvonor.Core;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.SMP
{
    public class PerformBondingParms
    {
        /// <summary>
        /// Never holds an empty string, because the setter turns "" into null.
        /// </summary>
        private string _passcode;

        /// <summary>
        /// Properties not set here keep their type defaults: false for UseDebugMode,
        /// UseSecureConnections and SecureConnectionsOnly, and null for LocalAddress, Irk and
        /// AfterRequestBeforeConfirmEvent.
        /// </summary>
        public PerformBondingParms()
        {
            Capabilities                 = IoCapabilities.NoInputNoOutput;
            RequestBonding               = true;
            // Key sizes default to the range 7 to 16, and attribute operations need at least 7.
            MinKeySize                   = 7;
            MaxKeySize                   = 16;
            MinKeySizeForAttOperations   = 7;
            OobDataFlags                 = OobDataFlags.OobAuthNotPresent;
            DoStartEncryption            = true;
            InitiatorEncKeyDistribution  = false;
            InTestMode                   = false;
            RequestMITMOverride          = null;
            PairingAgent = null;
        }

        public Address          LocalAddress                 { get; set; }

        public string Passcode
        {
            [DebuggerStepThrough]
            get => _passcode;
            [DebuggerStepThrough]
            set
            {
                // Null and "" both end up as null, so callers test only for null to know whether a
                // passcode was given.
                if (string.IsNullOrEmpty(value))
                {
                    value = null;
                }

                _passcode = value;
            }
        }

        public byte[] Irk { get; set; }

        public bool UseDebugMode { get; set; }

        public int MinKeySize { get; set; }

        public int MaxKeySize { get; set; }

        public bool RequestBonding { get; set; }

        public int MinKeySizeForAttOperations { get; set; }

        [SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool")]
        public bool? RequestMITMOverride { get; set; }

        public IoCapabilities Capabilities { get; set; }

        public OobDataFlags OobDataFlags { get; set; }

        public AutoResetEvent AfterRequestBeforeConfirmEvent { get; set; }

        public bool DoStartEncryption { get; set; }

        public bool UseSecureConnections { get; set; }

        public bool InTestMode { get; set; }

        public bool SecureConnectionsOnly { get; set; }

        public bool InitiatorEncKeyDistribution { get; set; }

        /// <summary>
        /// Null by default. When set, this agent is the object whose events and answer methods
        /// carry passkey interaction.
        /// </summary>
        public PairingAgent PairingAgent { get; set; }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Passcode, Irk and the event are shown only as set or not set. InTestMode,
            // SecureConnectionsOnly and InitiatorEncKeyDistribution are not printed.
            return ApiLoggingHelpers.DumpParms(nameof(PerformBondingParms),
                                               nameof(LocalAddress), LocalAddress,
                                               nameof(Passcode), Passcode == null ? "<none>" : "<set>",
                                               nameof(Irk), Irk == null ? "<n/a>" : "<set>",
                                               nameof(UseDebugMode), UseDebugMode,
                                               nameof(MinKeySize), MinKeySize,
                                               nameof(MaxKeySize), MaxKeySize,
                                               nameof(RequestBonding), RequestBonding,
                                               nameof(MinKeySizeForAttOperations), MinKeySizeForAttOperations,
                                               nameof(Capabilities), Capabilities,
                                               nameof(RequestMITMOverride), !RequestMITMOverride.HasValue ? "<default>" : RequestMITMOverride.Value.ToString(),
                                               nameof(OobDataFlags), OobDataFlags,
                                               nameof(AfterRequestBeforeConfirmEvent), AfterRequestBeforeConfirmEvent == null ? "<none>" : "<yes>",
                                               nameof(DoStartEncryption), DoStartEncryption,
                                               nameof(UseSecureConnections), UseSecureConnections
            );
        }
    }
}
