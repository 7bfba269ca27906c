namespace Syvonor.CPD
{
    /// <summary>
    /// Link layer limits (Bluetooth Core 5.0, Vol 6, Part B, 4.5.10).
    /// </summary>
    public static class LlConsts
    {
        public static class PacketDataLength
        {
            /// <summary>
            /// Payload octets of one LL data packet: 27 is what every controller supports, 251 the
            /// most a data length update can ask for.
            /// </summary>
            public const ushort Min = 27;
            public const ushort MaxDefault = 251;

            /// <summary>
            /// The time in microseconds a packet of MaxDefault octets takes on the 1M PHY:
            /// (251 + 14) × 8 = 2120.
            /// </summary>
            public const ushort MaxTimeDefaultRecommendedCharacteristicByte = 2120;
        }
    }
}
