namespace Syvonor.Communication.Base.GAP
{
    /// <summary>
    /// Qualifies central address resolution.
    /// </summary>
    public enum CentralAddressResolution
    {
        /// <summary>
        /// Undefined.
        /// </summary>
        None = 0,

        /// <summary>
        /// Central address resolution is not supported.
        /// </summary>
        NotSupported = 0,

        /// <summary>
        /// Central address resolution is supported.
        /// </summary>
        Supported = 1
    }
}
