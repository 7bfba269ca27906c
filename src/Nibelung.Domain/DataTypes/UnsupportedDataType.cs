/*
 * Wraps raw bytes under the given DataFieldType without decoding them. The name puts the type in
 * angle brackets, such as "<Uri>", and ToString adds its hex code, 0x24.
 */
using System;

namespace Nibelung.Domain.DataTypes
{
    public class UnsupportedDataType : BaseDataType
    {
        public UnsupportedDataType(DataFieldType dataFieldType, byte[] rawData) 
            : base(dataFieldType, rawData)
        {
            Name = "<" + dataFieldType + ">";
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Unsupported Data Type: {this.DataFieldType} (0x{(int)this.DataFieldType:X})";
        }
    }
}
