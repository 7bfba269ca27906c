namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// Identifies which side initiated an MTU size change.
    /// </summary>
    public enum MtuSizeChangeOrigin
    {
        /// <summary>
        /// The change was initiated by the master device.
        /// </summary>
        Master = 0,

        /// <summary>
        /// The change was initiated by the slave device.
        /// </summary>
        Slave = 1
    }
}
