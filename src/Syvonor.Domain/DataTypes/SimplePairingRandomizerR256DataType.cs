/*
 * Keeps the bytes of an R-256 simple pairing randomizer field unparsed; null data throws, after
 * the base constructor runs.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	public class SimplePairingRandomizerR256DataType : BaseDataType
	{
		public SimplePairingRandomizerR256DataType(byte[] data) : base(DataFieldType.SimplePairingRandomizerR256, data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}
	}
}
