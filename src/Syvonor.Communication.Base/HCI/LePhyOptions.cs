/*
 * All three members share 0, so no value of this type can tell them apart.
 */
using System;

namespace Syvonor.Communication.Base.HCI
{
    [Flags]
    public enum LePhyOptions : ushort
    {
        Default = 0,
        NoPreferredCoding = Default,
        NoPreference = Default
    }
}
