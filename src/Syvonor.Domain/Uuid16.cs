using System;
using System.Globalization;

namespace Syvonor.Domain
{
    /// <summary>
    /// A 16-bit Bluetooth UUID, e.g. 0x180D for the Heart Rate service.
    /// </summary>
    public class Uuid16 : Uuid
    {
        public Uuid16(ushort value)
            : base(Expand(value))
        {
            Value = value;
        }

        public ushort Value { get; }

        /// <summary>
        /// The 2 bytes, least significant first.
        /// </summary>
        public override byte[] ToByteArray()
        {
            return BitConverter.GetBytes(Value);
        }

        public override string ToString()
        {
            return "0x" + Value.ToString("X4", CultureInfo.InvariantCulture);
        }
    }
}
