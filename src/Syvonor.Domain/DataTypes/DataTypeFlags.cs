/*
 * Bits of the advertising Flags field; they combine by OR, e.g. 0x02 | 0x04 = 0x06.
 */
using System;

namespace Syvonor.Domain.DataTypes
{
	[Flags]
	public enum DataTypeFlags : int
	{
		None = 0x00,
		LELimitedDiscoverableMode = 0x01,
		LEGeneralDiscoverableMode = 0x02,
		BREDRNotSupported = 0x04,
		SimultaneousLEandBREDRController = 0x08,
		SimultaneousLEandBREDRHost = 0x10
	}
}
