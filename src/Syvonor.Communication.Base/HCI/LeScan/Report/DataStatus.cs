/*
 * Data status of an advertising report; only the truncated value 0x02 has no short alias.
 */
namespace Syvonor.Communication.Base.HCI.LeScan.Report
{
    public enum DataStatus : byte
    {
        DataStatusComplete = 0x00,
        /// <summary>
        /// 0x01 means later reports carry the rest of the data.
        /// </summary>
        DataStatusIncompleteMoreDataToCome = 0x01,
        DataStatusIncompleteDataTruncated = 0x02,
        Complete = DataStatusComplete,
        MoreData = DataStatusIncompleteMoreDataToCome
    }
}
