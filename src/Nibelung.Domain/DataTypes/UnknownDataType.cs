/*
 * Wraps a field under DataFieldType.Unknown and keeps its one-byte type code in UnknownTypeId,
 * because the Unknown value itself lies outside byte range.
 */
#pragma warning disable 1591

namespace Nibelung.Domain.DataTypes
{
    public class UnknownDataType : BaseDataType
    {
        public byte UnknownTypeId { get; }

        public UnknownDataType(byte unknownTypeId, byte[] data) 
            : base(DataFieldType.Unknown, data)
        {
            this.UnknownTypeId = unknownTypeId;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Unknown Data Type: Data length: {this.RawData.Count}";
        }
    }
}
