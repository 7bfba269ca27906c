using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.HCI
{
    /// <summary>
    /// Event data raised when a connection's parameters change; values are carried exactly as
    /// supplied, with no range checks or unit conversion.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConnectionUpdatedEventArgs : System.EventArgs
    {
        /// <summary>
        /// The setters are internal, so code outside this assembly can read but never change the
        /// reported values.
        /// </summary>
        public ushort Interval { get; internal set; }
        public ushort Latency { get; internal set; }
        public ushort SupervisionTimeout { get; internal set; }

        /// <summary>
        /// Instantiate new instance
        /// </summary>
        /// <param name="interval">Specifies the new connection interval</param>
        /// <param name="latency">Specifies the new connection slave latency</param>
        /// <param name="supervisionTimeout">Specifies the new connection supervision timeout</param>
        public ConnectionUpdatedEventArgs(ushort interval, ushort latency, ushort supervisionTimeout)
        {
            Interval = interval;
            Latency = latency;
            SupervisionTimeout = supervisionTimeout;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Log-friendly form with all three values, in the constructor's order.
            return $"Interval: {Interval}, Latency: {Latency}, SupervisionTimeout: {SupervisionTimeout}";
        }
    }
}
