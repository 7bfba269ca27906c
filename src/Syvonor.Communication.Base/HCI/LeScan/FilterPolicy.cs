/*
 * Scanner filter policy byte, 0x00 to 0x03; AcceptAllWithWhiltelist is another name for 0x03, so
 * it compares equal.
 */
namespace Syvonor.Communication.Base.HCI.LeScan
{
    public enum FilterPolicy : byte
    {
        AcceptAllExceptDirected = 0x00,
        AcceptOnlyWhiteList = 0x01,
        AcceptAll = 0x02,
        AcceptAllFromWhiteListAndDirected = 0x03,
        AcceptAllWithWhiltelist = AcceptAllFromWhiteListAndDirected
    }
}
