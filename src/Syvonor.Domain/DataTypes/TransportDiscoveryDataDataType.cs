/*
 * Keeps the bytes of a transport discovery field unparsed; null data throws after the base
 * constructor runs.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	public class TransportDiscoveryDataDataType : BaseDataType
	{
		public TransportDiscoveryDataDataType(byte[] data) : base(DataFieldType.TransportDiscoveryData, data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}
	}
}
