/*
 * Picks antenna 1 or 2 as a byte; numbering starts at 0x01, so Antenna2 is 0x02.
 */
#region

using System.ComponentModel;

#endregion

namespace Syvonor.Domain
{
	public enum Antenna : byte
	{
		[Description("Antenna 1")]
		Antenna1 = 0x01,

		[Description("Antenna 2")]
		Antenna2
	}
}
