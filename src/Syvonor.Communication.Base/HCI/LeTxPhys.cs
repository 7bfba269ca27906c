/*
 * Transmit PHY flags for LeSetPhyAsync; TxPhys1M | TxPhys2M gives 3.
 */
using System;

namespace Syvonor.Communication.Base.HCI
{
    [Flags]
    public enum LeTxPhys : byte
    {
        TxPhys1M = (1 << 0),
        TxPhys2M = (1 << 1),
    }
}
