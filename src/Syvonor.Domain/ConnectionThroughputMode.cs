/*
 * Byte-sized throughput modes whose values follow declaration order: Regular 0, High 1,
 * IsochronousOnly 2.
 */
#region

using System.ComponentModel;

#endregion

namespace Syvonor.Domain
{
	public enum ConnectionThroughputMode : byte
	{
		[Description("Regular throughput")]
		Regular = 0,

		[Description("High throughput")]
		High,

		[Description("Isochronous only")]
		IsochronousOnly
	}
}
