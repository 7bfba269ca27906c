/*
 * Holds numeric bounds and unit sizes for LE scanning, connection parameters and data length, all
 * compile-time constants.
 */
namespace Syvonor.Communication.Base.HCI
{
    public static class LeConsts
    {
        public const ushort ScanInterval = 625;
        public const ushort ScanIntervalMin = 4;
        public const ushort ScanIntervalMax = 16384;
        public const ushort ScanIntervalMaxExt = 65535;
        public const ushort ScanIntervalDefault = 16;

        public const ushort ScanWindowMin = 4;
        public const ushort ScanWindowMax = 16384;
        public const ushort ScanWindowMaxExt = 65535;
        public const ushort ScanWindowDef = 16;

        public const ushort ConnInterval = 1250;
        public const ushort ConnIntervalMin = 6;
        public const ushort ConnIntervalMax = 3200;
        /// <summary>
        /// Millisecond bounds derive from unit counts at 1.25 ms each: 6 * 1.25 = 7.5 ms and 3200 *
        /// 1.25 = 4000 ms.
        /// </summary>
        public const double ConnIntervalMinMs = ConnIntervalMin * 1.25d;
        public const double ConnIntervalMaxMs = ConnIntervalMax * 1.25d;

        public const ushort ConnLatencyMin = 0x0000;
        /// <summary>
        /// 0x01f3 is 499.
        /// </summary>
        public const ushort ConnLatencyMax = 0x01f3;

        public const ushort ConnSupervisionTimeoutUnits = 10;
        public const ushort ConnSupervisionTimeoutMin = 10;
        public const ushort ConnSupervisionTimeoutMax = 3200;
        /// <summary>
        /// 1.25 * 8 equals 10, the value of ConnSupervisionTimeoutUnits, so the min is 10 * 10 =
        /// 100 ms and the max 3200 * 10 = 32000 ms.
        /// </summary>
        public const double ConnSupervisionTimeoutMinMs = ConnSupervisionTimeoutMin * 1.25d * 8;
        public const double ConnSupervisionTimeoutMaxMs = ConnSupervisionTimeoutMax * 1.25d * 8;

        public const ushort CeLength = 625;

        // For data length extension
        public const ushort MinOctets = 27;
        public const ushort MaxOctets = 251;
    }
}
