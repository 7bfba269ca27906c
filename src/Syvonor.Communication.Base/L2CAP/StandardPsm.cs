namespace Syvonor.Communication.Base.L2CAP
{
    /// <summary>
    /// Dynamic PSM values are odd; these are the fixed assigned numbers.
    /// </summary>
    public enum StandardPsm : ushort
    {
        None = 0x0000,
        SDP = 0x0001,
        RFCOMM = 0x0003,
        // ReSharper disable once InconsistentNaming
        TCS_BIN = 0x0005,
        // ReSharper disable once InconsistentNaming
        TCS_BIN_CORDLESS = 0x0007,
        BNEP = 0x000F,
        // ReSharper disable once InconsistentNaming
        HID_Control = 0x0011,
        // ReSharper disable once InconsistentNaming
        HID_Interrupt = 0x0013,
        UPnP = 0x0015,
        AVCTP = 0x0017,
        AVDTP = 0x0019,
        // ReSharper disable once InconsistentNaming
        AVCTP_Browsing = 0x001b,
        // ReSharper disable once InconsistentNaming
        UDI_C_Plane = 0x001d,
        // ReSharper disable once InconsistentNaming
        ATT = 0x001f,
        // ReSharper disable once InconsistentNaming
        DSP3D = 0x0021,
        IPSP = 0x0023,
        OTS = 0x0025
    }
}
