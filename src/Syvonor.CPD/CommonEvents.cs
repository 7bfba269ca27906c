/*
 * Declares a setup callback taking an IBleDevice, plus two enums whose values pick which command's
 * timeout ICPDevice.SetHciCommandTimeout and SetCoCTimeout change.
 */
using Syvonor.CPD.Device;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;

namespace Syvonor.CPD
{
    public delegate void EventHandlerSetupCallback(IBleDevice bleDevice);

    public enum HciCommandType
    {
        LeExtendedCreateConnection,
        LeConnectionUpdate,
        LeSetExtendedScanEnable,
        Disconnect,
        ReadRemoteVersionInfo,
        ControllerOnlyCommands
    }

    public enum CoCCommandType
    {
        Send,
        Disconnect
    }
}
