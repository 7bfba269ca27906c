/*
 * Keeps the bytes of a 3D information field unparsed; null data throws.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	public class ThreeDInformationDataType : BaseDataType
	{
		public ThreeDInformationDataType(byte[] data) : base(DataFieldType.ThreeDInformation, data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}
	}
}
