/*
 * Holds the fields of the event exactly as the controller reported them, with no conversion to
 * milliseconds, plus the packet info kept by the HciEventArgs base.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    /// <summary>
    /// The LE Connection Update Complete event: the new parameters of a connection, in controller
    /// units.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConnectionUpdateEventArgs : HciEventArgs
    {
        public ConnectionHandle ConnectionHandle { get; }
        /// <summary>
        /// In 1.25 ms steps under the Bluetooth specification; for example, 24 means 30 ms.
        /// </summary>
        public ushort ConnectionInterval { get; }
        /// <summary>
        /// The number of connection events the peripheral may skip, not a time.
        /// </summary>
        public ushort ConnectionLatency { get; }
        /// <summary>
        /// In 10 ms steps under the Bluetooth specification; for example, 400 means 4 s.
        /// </summary>
        public ushort SupervisionTimeout { get; }

        public ConnectionUpdateEventArgs(ConnectionHandle connectionHandle, ushort connectionInterval, ushort connectionLatency, ushort supervisionTimeout, IncomingPacketInfo packetInfo)
            : base(packetInfo)
        {
            ConnectionHandle = connectionHandle;
            ConnectionInterval = connectionInterval;
            ConnectionLatency = connectionLatency;
            SupervisionTimeout = supervisionTimeout;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("{0} ConnectionHandle: {1}, ConnectionInterval: {2}, ConnectionLatency: {3}, SupervisionTimeout: {4}",
                PacketInfoString, ConnectionHandle, ConnectionInterval, ConnectionLatency, SupervisionTimeout);
        }
    }
}
