/*
 * Keeps the bytes of an R-192 simple pairing randomizer field unparsed; null data throws, after
 * the base constructor runs.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	public class SimplePairingRandomizerR192DataType : BaseDataType
	{
		public SimplePairingRandomizerR192DataType(byte[] data) : base(DataFieldType.SimplePairingRandomizerR192, data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}
	}
}
