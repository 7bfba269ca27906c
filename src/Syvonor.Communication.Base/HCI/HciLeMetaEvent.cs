namespace Syvonor.Communication.Base.HCI
{
    /// <summary>
    /// An HCI LE Meta Sub Event identifies the specific sub event that has occurred.
    /// </summary>
    public enum HciLeMetaEvent : byte
    {
        /// <summary>
        /// Not a HCI event
        /// </summary>
        None = 0,

        /// <summary>
        /// LE Connection Update Complete
        /// </summary>
        LeMetaConnectionUpdateComplete = 0x03,

        /// <summary>
        /// LE Read Remote Used Features Complete
        /// </summary>
        LeMetaReadRemoteUsedFeaturesComplete = 0x04,

        /// <summary>
        /// LE Remote Connection Parameter Request Event
        /// </summary>
        LeMetaRemoteConnectionParameterRequest = 0x06,

        /// <summary>
        /// LE Data Length Change
        /// </summary>
        LeMetaDataLengthChange = 0x07,

        /// <summary>
        /// LE Enhanced Connection Complete Event
        /// </summary>
        LeMetaEnhancedConnectionCompleteEvent = 0x0A,

        /// <summary>
        /// LE PHY Update Complete Event
        /// </summary>
        LeMetaPhyUpdateComplete = 0x0C,

        /// <summary>
        /// LE Extended Advertising Report Event
        /// </summary>
        LeMetaExtendedAdvertisingReport = 0x0D,

        /// <summary>
        /// Scan timeout occurred while scanning.
        /// </summary>
        LeMetaScanTimeout = 0x11,
        ConnectionUpdateComplete = LeMetaConnectionUpdateComplete,
        ReadRemoteUsedFeaturesComplete = LeMetaReadRemoteUsedFeaturesComplete,
        RemoteConnectionParameterRequest = LeMetaRemoteConnectionParameterRequest,
        DataLengthChange = LeMetaDataLengthChange,
        EnhancedConnectionComplete = LeMetaEnhancedConnectionCompleteEvent,
        PhyUpdateComplete = LeMetaPhyUpdateComplete,
        ExtendedAdvertisingReport = LeMetaExtendedAdvertisingReport,
        ScanTimeout = LeMetaScanTimeout
    }
}
