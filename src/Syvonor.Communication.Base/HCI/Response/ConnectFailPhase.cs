/*
 * Stage at which a connection attempt failed; NotFailed is also the enum's default.
 */
namespace Syvonor.Communication.Base.HCI.Response
{
    public enum ConnectFailPhase
    {
        NotFailed = 0,
        ConnectPhase = 1,
        ValidateConnectionPhase = 2,
        ReadRemoteVersionInfo = 3
    }

}
