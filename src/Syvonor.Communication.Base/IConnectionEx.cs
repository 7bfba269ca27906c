namespace Syvonor.Communication.Base
{
    /// <summary>
    /// The parts of a connection that only the stack itself changes.
    /// </summary>
    public interface IConnectionEx : IConnection
    {
        /// <summary>
        /// Sets the state and returns it.
        /// </summary>
        ConnectionState SetConnectionState(ConnectionState state);

        /// <summary>
        /// Set once the ATT bearer of the connection is no longer usable (a request timed out).
        /// </summary>
        bool AttInvalidated { get; set; }

        /// <summary>
        /// Set while an indication sent by our GATT server waits for its confirmation.
        /// </summary>
        bool IndicationPending { get; set; }
    }
}
