using System;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// Optional behaviour of the stack, chosen through <see cref="Syvonor.NibelungOptions"/>.
    /// NibelungOptions.AreFeaturesEnabled decides which of them actually apply.
    /// </summary>
    [Flags]
    public enum FeatureFlags
    {
        /// <summary>Advertising reports and their scan responses are merged into one report.</summary>
        MergeScanReports = 0x01,
        /// <summary>AirLink and the HCI layer are not set up; the device is used as it is.</summary>
        BypassStandardSetup = 0x02,
        /// <summary>No HCI ACL data is exchanged.</summary>
        NoAclData = 0x04,
        /// <summary>The security manager (SMP pairing and bonding) is available.</summary>
        SecurityManager = 0x08,
        ConnectionMonitoring = 0x10,
        UserRequestTerminate = 0x20,
        RetainLastScanWhileConnecting = 0x40,

        MergeDuplicateScanResultEvents = MergeScanReports,
        NoAirLink = BypassStandardSetup,
        NoHciData = NoAclData,
        Smp = SecurityManager,

        Default = MergeScanReports | SecurityManager | ConnectionMonitoring
    }
}
