/*
 * Keeps the bytes of a C-192 simple pairing hash field unparsed; null data throws, after the base
 * constructor runs.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	public class SimplePairingHashC192DataType : BaseDataType
	{
		public SimplePairingHashC192DataType(byte[] data) : base(DataFieldType.SimplePairingHashC192, data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}
	}
}
