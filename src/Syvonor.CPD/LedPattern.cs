/*
 * Light patterns a left or right LED can show; NoLight and Off are aliases equal to None and
 * PowerOff.
 */
namespace Syvonor.CPD
{
    public enum LedPattern
    {
        None,
        PowerOff,
        NotLaunched,
        Launched,
        Connected,
        DataTransfer,
        LostConnection,
        FirmwareUpdate,
        TestRunning,
        NotConnected,
        NoLight = None,
        Off = PowerOff,
    }
}
