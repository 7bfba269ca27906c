/*
 * Five outcome codes, 0 to 4, each with a second alias name; the default value is 0, so an unset
 * value reads as Failed.
 */
namespace Syvonor.Communication.Base.HCI.Response
{
    public enum LeStartEncryptionStatusCode
    {
        Failed = 0,
        Timeout = 1,
        Disconnect = 2,
        OnEncryptionChanged = 3,
        OnEncryptionKeyRefreshCompleted = 4,
        LeStartEncryptionCommand = Failed,
        EventTimeout = Timeout,
        DisconnectComplete = Disconnect,
        EncryptionChangedEvent = OnEncryptionChanged,
        EncryptionKeyRefreshCompleteEvent = OnEncryptionKeyRefreshCompleted
    }
}
