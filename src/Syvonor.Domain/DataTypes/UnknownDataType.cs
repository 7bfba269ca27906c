/*
 * Holds a field whose type code has no known meaning, storing the code separately while its type
 * reads Unknown.
 */
#region

using System.Diagnostics.CodeAnalysis;

#endregion

namespace Syvonor.Domain.DataTypes
{
	public class UnknownDataType : BaseDataType
	{
		public UnknownDataType(byte unknownTypeId, byte[] data)
			: base(DataFieldType.Unknown, data)
		{
			// The type is always Unknown, so this byte is the only record of the code that
			// arrived.
			UnknownTypeId = unknownTypeId;
		}

		public byte UnknownTypeId { get; }

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"Unknown Data Type: Data length: {RawData.Count}";
		}
	}
}
