/*
 * Represents a 32-bit Bluetooth UUID: the constructor passes Expand(value) to the base class and
 * keeps the raw value for byte and text output.
 */
using System.Globalization;

namespace Syvonor.Domain
{
    /// <summary>
    /// A 32-bit Bluetooth UUID.
    /// </summary>
    public class Uuid32 : Uuid
    {
        public Uuid32(uint value)
            : base(Expand(value))
        {
            Value = value;
        }

        public uint Value { get; }

        /// <summary>
        /// The 4 bytes, most significant first.
        /// </summary>
        public override byte[] ToByteArray()
        {
            // Bytes go most significant first, unlike Uuid16's little-endian order: 0x12345678
            // gives 12, 34, 56, 78.
            return new[] { (byte)(Value >> 24), (byte)(Value >> 16), (byte)(Value >> 8), (byte)Value };
        }

        public override string ToString()
        {
            // X8 pads to eight digits, so 0x1A prints as "0x0000001A".
            return "0x" + Value.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
