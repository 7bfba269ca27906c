#region

using System.ComponentModel;

#endregion

namespace Syvonor.Domain
{
	/// <summary>
	/// Values count up from 0, so HighThroughput is 2.
	/// </summary>
	public enum ConnectionPriority : byte
	{
		[Description("Low priority")]
		Low = 0,

		[Description("High priority")]
		High,

		[Description("High Throughput priority")]
		HighThroughput,

		/// <summary>
		/// A connection-strict-scheduling link given over to isochronous traffic.
		/// </summary>
		[Description("Low power isochronous priority")]
		LowPowerIso,

		// Another name callers use for Low.
		Normal = Low
	}
}
