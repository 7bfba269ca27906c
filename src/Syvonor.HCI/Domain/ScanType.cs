namespace Syvonor.HCI.Domain
{
    /// <summary>
    /// Scan types
    /// </summary>

    public enum ScanType : byte
    {
        /// <summary>
        /// Passive
        /// </summary>
        Passive = 0x00,

        /// <summary>
        /// Active
        /// </summary>
        Active = 0x01,

    }
}
