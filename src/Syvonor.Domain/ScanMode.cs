#region

using System.ComponentModel;

#endregion

namespace Syvonor.Domain
{
	/// <summary>
	/// Values run from 0 to 2.
	/// </summary>
	public enum ScanMode
	{
		[Description("No Extended")]
		NoFilter = 0x0,

		[Description("No Legacy")]
		NoLegacy = 0x1,

		[Description("No Extended")]
		NoExtended = 0x2,

		// The names of the vendor scan configuration (HciLayer.SetVSScanCfgAsync) for the same
		// values.
		Legacy = NoFilter,
		Extended1M = NoLegacy,
		LRConnectable = NoExtended
	}
}
