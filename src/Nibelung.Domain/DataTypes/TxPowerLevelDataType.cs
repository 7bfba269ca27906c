/*
 * Decodes a one-byte transmit power field into a signed dBm value.
 */
using System;

namespace Nibelung.Domain.DataTypes
{
    public class TxPowerLevelDataType : BaseDataType
    {
        public Int32 TxPowerLevel { get; }

        public TxPowerLevelDataType(byte[] rawData)
            : base(DataFieldType.TxPowerLevel, rawData)
        {
            if (rawData.Length != 1)
            {
                throw new DecodeDataTypeException("Incorrect size: {0}", rawData.Length);
            }

            // The sbyte cast makes bytes 0x80 to 0xFF negative, so 0xF4 reads as -12 dBm rather
            // than 244.
            this.TxPowerLevel = (sbyte)rawData[0];
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"{this.TxPowerLevel} dBm";
        }
    }
}
