/*
 * Routes dynamic channel traffic for each connection: every method addresses a channel by
 * connection handle plus channel ID, covering new-channel registration, activation or
 * cancellation, credit and data dispatch, and reserved-ID checks.
 */
using Syvonor.Communication.Base;
using Syvonor.Core.Domain;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.L2CAP.Signalling
{
    public interface IDynamicChannelDispatcher
    {
        /// <summary>
        /// LeCreditBasedConnectionHandler subscribes here and re-raises credit packages as
        /// OnLeFlowControlCredit.
        /// </summary>
        event AsyncEventHandler<DynamicDispatchedPacketEventArgs> OnPacketDispatch;

        void RegisterNewChannel(ConnectionHandle connectionHandle, ushort channelId);

        Task ActivateChannelAsync(ConnectionHandle connectionHandle, ushort channelId, CancellationToken cancellationToken);

        void CancelNewChannel(ConnectionHandle connectionHandle, ushort channelId);

        Task DispatchFlowControlCreditsAsync(ConnectionHandle connectionHandle, ushort channelId, byte remoteIdentifier, ushort deltaCredits, CancellationToken cancellationToken);

        Task DispatchChannelDataAsync(ConnectionHandle connectionHandle, ushort channelId, long dataPacketSequenceNo, int startIndex, byte[] data, int longestFragment, CancellationToken cancellationToken);

        bool IsReservedChannel(ConnectionHandle connectionHandle, ushort channelId);
    }
}
