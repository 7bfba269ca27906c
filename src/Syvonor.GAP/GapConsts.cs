/*
 * Holds the 16-bit UUIDs used to find the GAP service and its characteristics, plus a sentinel
 * duration.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Domain;

namespace Syvonor.GAP
{
    [ExcludeFromCodeCoverage]
    public static class GapConsts
    {
        public static readonly Uuid16 GenericAccessProfileUuid = new Uuid16(0x1800);

        public static readonly Uuid16 DeviceNameAttribute = new Uuid16(0x2A00);

        public static readonly Uuid16 AppearanceAttribute = new Uuid16(0x2A01);

        public static readonly Uuid16 PPCPAttribute = new Uuid16(0x2A04);

        public static readonly Uuid16 CentralAddressResolutionAttribute = new Uuid16(0x2AA6);
        /// <summary>
        /// Pseudo-value, no real-life meaning. This is useful, for example as value to DiscoverConfig.ScanDuration.
        /// </summary>
        public static readonly TimeSpan WaitIndefinitely = TimeSpan.FromMilliseconds(-1);
    }
}
