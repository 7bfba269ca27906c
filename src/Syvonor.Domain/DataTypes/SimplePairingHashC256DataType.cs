/*
 * Keeps the bytes of a C-256 simple pairing hash field unparsed; null data throws, after the base
 * constructor runs.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	public class SimplePairingHashC256DataType : BaseDataType
	{
		public SimplePairingHashC256DataType(byte[] data) : base(DataFieldType.SimplePairingHashC256, data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}
	}
}
