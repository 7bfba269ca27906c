/*
 * Byte values for the initiator filter policy; the aliases below reuse 0x00 and 0x01 rather than
 * adding new codes.
 */
namespace Syvonor.Communication.Base.HCI.LeConnect
{
    public enum LeExtendedConnectFilterPolicy : byte
    {
        DoNotUseWhiteList = 0x00,
        UseWhiteList = 0x01,
        ConnectToTheAdvertiserListIsNotUsed = DoNotUseWhiteList,
        UseGivenPeerAddress = DoNotUseWhiteList,
        Whitelist = UseWhiteList
    }
}
