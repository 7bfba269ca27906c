/*
 * Declares one L2CAP channel: it sends on a connection handle, signalling through an IL2CapEvent
 * whose ownership the ownsEvent flag states, takes incoming data through DataReceivedAsync, and
 * exposes OnDataReceivedCallback as a settable handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IL2CapChannel : IDisposable
    {
        ushort ChannelId { get; }

        bool IncomingChannel { get; }
        ushort MaxSduSize { get; }
        ushort MaxPduSize { get; }

        L2CapDataReceivedCallbackAsync OnDataReceivedCallback { get; set; }

        void Unsubscribe();

        /// <summary>
        /// customPduSize defaults to -1 when omitted.
        /// </summary>
        void Send(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1);
        Task SendAsync(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1,
            CancellationToken cancellationToken = default);
        Task DataReceivedAsync(byte[] data, int longestFragment, ConnectionHandle connectionHandle, long dataPacketSequenceNo, int startIndex, CancellationToken cancellationToken);
    }
}
