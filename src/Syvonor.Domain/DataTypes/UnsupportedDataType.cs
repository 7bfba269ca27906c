/*
 * Wraps a known field type that has no dedicated decoder, keeping its raw bytes and naming it
 * after the type.
 */
#region

using System.Diagnostics.CodeAnalysis;
using Syvonor.Domain.DataTypes;

#endregion

namespace Syvonor.Domain.DataTypes
{
	public class UnsupportedDataType : BaseDataType
	{
		public UnsupportedDataType(DataFieldType dataFieldType, byte[] rawData)
			: base(dataFieldType, rawData)
		{
			// Brackets mark the name as undecoded, e.g. a Uri field gets "<Uri>".
			Name = "<" + dataFieldType.ToString() + ">";
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"Unsupported Data Type: {DataFieldType} (0x{(int)DataFieldType:X})";
		}
	}
}
