/*
 * Carries the connection handle of the event together with the packet info kept by the
 * HciEventArgs base, and ToString prints both.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    /// <summary>
    /// The Authenticated Payload Timeout Expired event of an encrypted connection.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AuthenticatedPayloadTimeoutExpiredEventArgs : HciEventArgs
    {
        public ConnectionHandle ConnectionHandle { get; }

        public AuthenticatedPayloadTimeoutExpiredEventArgs(ConnectionHandle connectionHandle, IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            ConnectionHandle = connectionHandle;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // PacketInfoString comes from the base and is placed before the handle, so log lines
            // start with the packet details.
            return string.Format("{0} ConnectionHandle: {1}", PacketInfoString, ConnectionHandle);
        }
    }
}
