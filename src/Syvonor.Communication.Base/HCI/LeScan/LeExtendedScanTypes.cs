/*
 * Scan type whose underlying type is int, unlike the byte-sized siblings; the default is Passive.
 */
namespace Syvonor.Communication.Base.HCI.LeScan
{
    public enum LeExtendedScanTypes
    {
        Passive = 0,
        Active  = 1
    }
}
