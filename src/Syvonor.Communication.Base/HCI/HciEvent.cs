namespace Syvonor.Communication.Base.HCI
{
    /// <summary>
    /// An HCI Event identifies the event that has occurred.
    /// Link Layer spec, vol 6, part B, section 7.7
    /// </summary>
    public enum HciEvent : byte
    {
        /// <summary>
        /// Not a HCI event.
        /// </summary>
        None = 0,

        /// <summary>
        /// Disconnection Complete.
        /// </summary>
        DisconnectionComplete = 0x05,

        /// <summary>
        /// Encryption Change.
        /// </summary>
        EncryptionChange = 0x08,

        /// <summary>
        /// Read Remote Version Information Complete.
        /// </summary>
        ReadRemoteVersionInfoComplete = 0x0C,

        /// <summary>
        /// Command Complete.
        /// </summary>
        CommandComplete = 0x0E,

        /// <summary>
        /// Command Status.
        /// </summary>
        CommandStatus = 0x0F,

        /// <summary>
        /// Hardware error.
        /// </summary>
        HardwareError = 0x10,

        /// <summary>
        /// Number of completed packets.
        /// </summary>
        NumberOfCompletedPackets = 0x13,

        /// <summary>
        /// Data buffer overflow.
        /// </summary>
        DataBufferOverflow = 0x1A,

        /// <summary>
        /// Encryption key refresh complete.
        /// </summary>
        EncryptionKeyRefreshComplete = 0x30,

        /// <summary>
        /// LE Meta event.
        /// </summary>
        LeMetaEvent = 0x3E,

        /// <summary>
        /// Authenticated payload timeout expired.
        /// </summary>
        AuthenticatedPayloadTimeoutExpiredEvent = 0x57,

        /// <summary>
        /// Vendor specific event.
        /// </summary>
        VendorEvent = 0xFF,
        LeMeta = LeMetaEvent,
        VendorSpecific = VendorEvent,
        AuthenticatedPayloadTimeoutExpired = AuthenticatedPayloadTimeoutExpiredEvent
    }
}
