namespace Syvonor.HCI.Domain
{
    /// <summary>
    /// This indicates the type of payload in test packets
    /// </summary>

    public enum PacketPayload : byte
    {
        /// <summary>
        /// Value sent as the payload type of the transmitter test.
        /// </summary>
        PseudoRandomBitSequence9 = 0x00,
        PatternOfAlternatingBits_11110000 = 0x01,
        PatternOfAlternatingBits_10101010 = 0x02,
        PseudoRandomBitSequence15 = 0x03,
        PatternOfAllBbits_1 = 0x04,
        PatternOfAllbits_0 = 0x05,
        PatternOfAlternatingBits_00001111 = 0x06,
        /// <summary>
        /// Values above 0x07 are not defined here.
        /// </summary>
        PatternOfAlternatingBits_0101 = 0x07


    }
}
