namespace Syvonor.Communication.Base.HCI.Response
{
    public enum HCIVersion : byte
    {
        Bluetooth4_0 = 0x06,
        Bluetooth4_1 = 0x07,
        Bluetooth4_2 = 0x08,
        Bluetooth5_0 = 0x09,
        Bluetooth5_1 = 0x0a,
        Bluetooth5_2 = 0x0b,
    }
}
