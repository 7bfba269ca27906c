/*
 * Initiating PHY flags; Phy1M | Phy2M combines to 3.
 */
using System;

namespace Syvonor.Communication.Base.HCI
{
    [Flags]
    public enum LeInitiatingPhy : byte
    {
        Phy1M                          = (1 << 0),
        Phy2M                          = (1 << 1),
    }
}
