namespace Syvonor.Communication.Base.HCI.Advertising
{
    /// <summary>
    /// These are the legacy event-type codes as reported in extended advertising reports, so bit 4
    /// (legacy PDU) is set on all but ADV_EXT_IND.
    /// </summary>
    public enum AdvertisingEventType : byte
    {
        ADV_IND = 0x13, // Connectable undirected advertising event
        ADV_DIRECT_IND = 0x15, // Connectable directed advertising event (High Duty cycle)
        ADV_SCAN_IND = 0x12, // Scannable undirected advertising event
        ADV_NONCONN_IND = 0x10, // Non-connectable undirected advertising event
        SCAN_RSP_to_ADV_IND = 0x1b, // Scan response event in response to ADV_IND event
        SCAN_RSP_to_ADV_SCAN_IND = 0x1a, // Scan response event in response to ADV_SCAN_IND event
        ADV_EXT_IND = 0x00
    }
}
