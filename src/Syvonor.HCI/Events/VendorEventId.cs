namespace Syvonor.HCI.Events
{
    /// <summary>
    /// Supported events
    /// </summary>
    public enum VendorEventId
    {
        /// <summary>
        /// A fault report from the controller.
        /// </summary>
        AssertEvent = 0x00,  // The ID of Assert vendor event - generated in reaction to fault
        /// <summary>
        /// Value 0x01 is not defined here. This ID is the one behind OnCssSlotChange.
        /// </summary>
        CssSlotChangedEvent = 0x02,
    }
}
