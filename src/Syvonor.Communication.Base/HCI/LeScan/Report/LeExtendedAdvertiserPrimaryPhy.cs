/*
 * Holds only Phy1M (1); a zero value has no name in this enum.
 */
namespace Syvonor.Communication.Base.HCI.LeScan.Report
{
    public enum LeExtendedAdvertiserPrimaryPhy : byte
    {
        Phy1M                          = (1 << 0),
    }
}
