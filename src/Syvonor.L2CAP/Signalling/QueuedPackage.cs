/*
 * Abstract base for queued items that fixes the connection handle and channel id once, at
 * construction.
 */
using Syvonor.Core.Domain;

namespace Syvonor.L2CAP.Signalling
{
    public abstract class QueuedPackage
    {
        public ConnectionHandle ConnectionHandle { get; }
        public ushort ChannelId { get; }

        protected QueuedPackage(ConnectionHandle connectionHandle, ushort channelId)
        {
            ConnectionHandle = connectionHandle;
            ChannelId = channelId;
        }
    }
}
