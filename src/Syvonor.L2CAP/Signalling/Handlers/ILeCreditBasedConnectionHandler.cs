/*
 * Contract for the credit-based signalling handler: two events carry peer connection requests and
 * flow-control credits to a subscriber, and two methods send either a connection request,
 * returning the peer's response within a timeout, or a credit grant.
 */
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core.Domain;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    internal interface ILeCreditBasedConnectionHandler : IL2CapSignallingHandler
    {
        // Events raised by peer (events to which we subscribe)
        event AsyncEventHandler<DynamicDispatchedPacketEventArgs> OnLeFlowControlCredit;
        event AsyncEventHandler<LeCreditBasedConnectionRequestEventArgs> OnLeCreditBasedConnectionRequest;

        // Methods that send a request to the peer
        Task<LeCreditBasedConnectionResponse> SendLeCreditBasedConnectionRequestAsync(
            ConnectionHandle connectionHandle,
            ushort lePsm,
            ushort sourceCid,
            ushort maxSduSize,
            ushort maxPduSize,
            ushort initialCredits,
            TimeSpan connectTimeout,
            CancellationToken cancellationToken);

        /// <summary>
        /// Completes once the grant is sent; no reply from the peer is awaited.
        /// </summary>
        Task SendLeFlowControlCreditAsync(
            ConnectionHandle connectionHandle,
            ushort sourceCid,
            ushort credits,
            CancellationToken cancellationToken);
    }
}
