namespace Syvonor.Communication.Base
{
    /// <summary>
    /// State of a connection; every state other than Idle counts as connected.
    /// </summary>
    public enum ConnectionState
    {
        Idle,
        Connected,
        Bonding,
        Bonded,
        /// <summary>
        /// The GATT server's name for a link whose pairing has completed, which SMP records as
        /// Bonded.
        /// </summary>
        Paired = Bonded
    }
}
