/*
 * Kind of USB bus event and the device type that raised it.
 */
namespace Syvonor.NoahLink
{
    public enum BusEventType
    {
        None = 0,
        PlugEvent = 1,
        UnplugEvent = 2
    }

    public enum BusEventDeviceType
    {
        None,
        AirLink,
        HID,
    }
}
