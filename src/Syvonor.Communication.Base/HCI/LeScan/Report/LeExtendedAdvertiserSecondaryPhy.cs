/*
 * Secondary PHY of an extended advertising report; NoPackets is 0 and therefore the default value.
 */
namespace Syvonor.Communication.Base.HCI.LeScan.Report
{
    public enum LeExtendedAdvertiserSecondaryPhy : byte
    {
        NoPackets                      = 0,
        Phy1M                          = (1 << 0),
        Phy2M                          = (1 << 1)
    }
}
