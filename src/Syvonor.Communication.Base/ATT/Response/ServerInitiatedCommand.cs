namespace Syvonor.Communication.Base.ATT.Response
{
#pragma warning disable CA1720

    /// <summary>
    /// Recognized ATT server initiated commands.
    /// </summary>
    public enum ServerInitiatedCommand
    {
        /// <summary>
        /// For notifications.
        /// </summary>
        Notification = 0,

        /// <summary>
        /// For indications.
        /// </summary>
        Indication = 1
    }

#pragma warning restore CA1720
}
