/*
 * Byte-sized duplicate filter setting for extended scanning; the default value is Disabled.
 */
namespace Syvonor.Communication.Base.HCI.LeScan
{
    public enum LeExtendedFilterDuplicates : byte
    {
        Disabled = 0x00,
        Enabled = 0x01,
        EnabledAndResetForEachScanPeriod = 0x02
    }
}
