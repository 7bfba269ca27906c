/*
 * Flag bits for LeSetPhyAsync; zero sets neither no-preference bit, and both together give 3.
 */
using System;

namespace Syvonor.Communication.Base.HCI
{
    [Flags]
    public enum LeAllPhys : byte
    {
        AllPhysPreferenced = 0,
        AllPhysTxNoPreference = (1 << 0),
        AllPhysRxNoPreference = (1 << 1),
    }
}
