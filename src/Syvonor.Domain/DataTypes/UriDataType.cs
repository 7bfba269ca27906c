/*
 * Keeps the bytes of a URI field unparsed; null data throws.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	public class UriDataType : BaseDataType
	{
		public UriDataType(byte[] data) : base(DataFieldType.Uri, data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}
	}
}
