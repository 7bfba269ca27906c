/*
 * Holds a 16-bit appearance value decoded from exactly two raw bytes, or encodes one back. Both
 * constructors reverse the bytes around BitConverter. On a little-endian platform {0x03, 0xC1}
 * therefore reads as 0x03C1.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Domain.DataTypes
{
    public class AppearanceDataType : BaseDataType
    {
        public ushort Value { get; }

        public AppearanceDataType(byte[] rawData)
            : base(DataFieldType.Appearance, rawData)
        {
            if (rawData.Length != 2)
                throw new DecodeDataTypeException("Incorrect size: {0}", rawData.Length);

            Value = BitConverter.ToUInt16(rawData.Take(2).Reverse().ToArray(), 0);
        }

        public AppearanceDataType(ushort value)
            : base(DataFieldType.Appearance)
        {
            Value = value;
            // Reversed so RawData has the byte order the byte[] constructor expects, letting
            // values round-trip.
            RawData = BitConverter.GetBytes(value).Reverse().ToArray();
        }
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
