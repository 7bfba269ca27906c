/*
 * Holds the defaults that the parameterless NibelungOptions constructor reads.
 */
using System;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;

namespace Syvonor
{
    public static class NibelungOptionsDefaults
    {
        /// <summary>
        /// These fields are public and writable, so a change affects only options created after it.
        /// </summary>
        public static bool DefaultBypassReboot = false;
        public static int DefaultNumberOfHighPriorityBuffers = 3;
        public static int DefaultNumberOfLowPriorityBuffers = 1;
        /// <summary>
        /// Computed once when the type is initialised: 2*3 + 3*1 = 9. Later changes to the two
        /// counts do not update it.
        /// </summary>
        public static int DefaultMaxNumberOfConnectionDataBuffers = 2 * DefaultNumberOfHighPriorityBuffers + 3 * DefaultNumberOfLowPriorityBuffers;
        public static L2CapSignallingMode DefaultL2CapSignallingMode = L2CapSignallingMode.On;
        public static int DefaultAttResponseTimeout = 30;

        public static FeatureFlags DefaultFeatureFlags => FeatureFlags.Default;

        public static TimeSpan GetHCIPicLedCommandResponseTimeout() => TimeSpan.FromSeconds(2);

        public static TimeSpan GetDefaultHciResponseTimeout() => TimeSpan.FromSeconds(10);

        /// <summary>
        /// Reads DefaultAttResponseTimeout on each call, so 30 gives 30 seconds.
        /// </summary>
        public static TimeSpan GetDefaultAttResponseTimeout()=>TimeSpan.FromSeconds(DefaultAttResponseTimeout);

        public static TimeSpan GetDefaultSmpResponseTimeout()=>TimeSpan.FromSeconds(30.0);

        public static TimeSpan GetCoCSendTimeout() => TimeSpan.FromSeconds(5);

        public static TimeSpan GetCoCDisconnectTimeout() => TimeSpan.FromSeconds(5);

    }
}
