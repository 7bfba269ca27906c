namespace Noahlink_Wireless_Firmware_Upgrader
{
    /// <summary>
    /// The dongle generation of a list row: CPD1 through Nibelung.CPD, CPD2 through Syvonor.CPD.
    /// </summary>
    public enum CPDType
    {
        CPD1,
        CPD2
    }
}
