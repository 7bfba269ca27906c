/*
 * Carries the connection handle and HCI error code of a disconnection, plus a text form of that
 * code that is built on first use and shown by ToString.
 */
using System.Diagnostics.CodeAnalysis;

using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public class DisconnectEventArgs : HciEventArgs
    {
        public ConnectionHandle ConnectionHandle { get; }
        public HciErrorCode Reason { get; }

        //Store text reason to only fetch once
        private string _reasonText;

        public string ReasonText
        {
            get
            {
                // The mapper runs only on the first read; a null mapping is stored as an empty
                // string, so the cache test then succeeds and the mapper is not called again.
                return _reasonText ?? (_reasonText = HciErrorCodeMapper.MapErrorCodeToString(Reason) ?? "");
            }
        }

        public DisconnectEventArgs(ConnectionHandle connectionHandle, HciErrorCode reason, IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            ConnectionHandle = connectionHandle;
            Reason = reason;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("{0} ConnectionHandle: {1}, Reason: {2} ({3})", PacketInfoString, ConnectionHandle, ReasonText, Reason);
        }

    }
}
