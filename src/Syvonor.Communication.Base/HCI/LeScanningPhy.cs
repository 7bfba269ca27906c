using System;

namespace Syvonor.Communication.Base.HCI
{
    /// <summary>
    /// Bit mask; only the 1M PHY is defined for scanning here.
    /// </summary>
    [Flags]
    public enum LeScanningPhy : byte
    {
        Phy1M                          = (1 << 0),
        Le1M = Phy1M
    }

}
