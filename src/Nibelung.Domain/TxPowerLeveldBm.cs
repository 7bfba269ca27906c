/*
 * Lists selectable transmit power levels as single bytes, each with a Description text, and stores
 * negative dBm values as two's-complement bytes.
 */
using System.ComponentModel;

namespace Nibelung.Domain
{
    public enum TxPowerLeveldBm : byte
    {
        [Description("+4 dBm")]
        Pos4 = 0x04,
        [Description("0 dBm")]
        Pos0 = 0x00,
        /// <summary>
        /// unchecked is needed because -4 is outside byte range; the cast gives 0xFC.
        /// </summary>
        [Description("-4 dBm")]
        Neg4 = unchecked((byte)(-4)),
        [Description("-8 dBm")]
        Neg8 = unchecked((byte)(-8)),
        [Description("-12 dBm")]
        Neg12 = unchecked((byte)(-12)),
        [Description("-16 dBm")]
        Neg16 = unchecked((byte)(-16)),
        [Description("-20 dBm")]
        Neg20 = unchecked((byte)(-20)),
        [Description("-30 dBm")]
        Neg30 = 0xD8
    }
}
