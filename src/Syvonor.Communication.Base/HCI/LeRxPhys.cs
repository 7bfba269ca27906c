/*
 * Receive PHY flags for LeSetPhyAsync; RxPhys1M | RxPhys2M gives 3.
 */
using System;

namespace Syvonor.Communication.Base.HCI
{
    [Flags]
    public enum LeRxPhys : byte
    {
        RxPhys1M  = (1 << 0),
        RxPhys2M  = (1 << 1),
    }

}
