using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Syvonor.CPD.Device.COC
{
    /// <summary>
    /// Accepts or rejects an incoming CoC connection request.
    /// </summary>
    public interface ICoCConnectionAcceptor
    {
        /// <summary>
        /// Accepts the pending request on the given PSM, using the peer's parameters, and returns
        /// the opened channel with both callbacks attached.
        /// </summary>
        Task<ICoChannel> AcceptConnectionAsync(ushort psm, CoCConnectionParms destinationParms, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, CancellationToken cancellationToken);

        /// <summary>
        /// Refuses the pending request with the given reason. This path creates no channel.
        /// </summary>
        void RejectConnection(ConnectionRejectReason reason);
    }
}
