/*
 * Handles the L2CAP signalling disconnection exchange in both directions for dynamic channels. For
 * outgoing requests, SendDisconnectionRequestAsync takes a fresh identifier, registers a waiter on
 * the shared response queue, sends the request and then checks the response it receives. Incoming
 * responses and command rejects are parsed and handed to that queue, keyed by connection handle,
 * identifier and opcode, which wakes the waiter. Incoming requests are checked first: a fixed or
 * inactive channel gets a reject, and any other channel raises OnDisconnectRequest and is then
 * answered with a disconnection response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    internal sealed class DisconnectionRequestHandler : L2CapSignallingHandlerBase, IDisconnectionRequestHandler
    {
        private readonly Syvonor.Communication.Base.L2CAP.IL2CapLayer _l2CapLayer;

        private readonly IL2CapSignallingLink _l2CapSignallingLink;

        private readonly IL2CapSignallingResponseQueue _signallingResponseQueue;

        /// <summary>
        /// Guards _sendDisconnectIdentifier so that concurrent senders each get a distinct
        /// identifier, and is only used through HandlerHelpers.GetNextIdentifier.
        /// </summary>
        private readonly object _sendDisconnectIdentifierLock;

        /// <summary>
        /// Holds the last identifier handed out; it starts at 0, so the first request uses 1.
        /// </summary>
        private byte _sendDisconnectIdentifier;

        /// <summary>
        /// Looks the logger up on every access instead of caching it.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<DisconnectionRequestHandler>();

        /// <summary>
        /// Raised for an incoming request on an active dynamic channel, and awaited before the
        /// response goes back to the peer.
        /// </summary>
        public event AsyncEventHandler<OnDisconnectRequestEventArgs> OnDisconnectRequest;

        public DisconnectionRequestHandler(Syvonor.Communication.Base.L2CAP.IL2CapLayer l2CapLayer, IL2CapSignallingLink l2CapSignallingLink, IL2CapSignallingResponseQueue signallingResponseQueue)
        {
            _l2CapLayer = l2CapLayer ?? throw new ArgumentNullException(nameof(l2CapLayer));
            _l2CapSignallingLink = l2CapSignallingLink ?? throw new ArgumentNullException(nameof(l2CapSignallingLink));
            _signallingResponseQueue = signallingResponseQueue ?? throw new ArgumentNullException(nameof(signallingResponseQueue));

            _sendDisconnectIdentifierLock = new object();
        }

        /// <summary>
        /// Returns true once a disconnection request or response has been processed, and false for
        /// any other opcode without touching it.
        /// </summary>
        public override async Task<bool> HandleOpcodeAsync(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data, CancellationToken cancellationToken)
        {
            switch (opcode)
            {
                case L2CapSignallingOpcode.DisconnectionRequest:
                    await HandleDisconnectionRequestAsync(connectionHandle, remoteIdentifier, length, data, cancellationToken).ConfigureAwait(false);
                    break;
                case L2CapSignallingOpcode.DisconnectionResponse:
                    HandleDisconnectionResponse(connectionHandle, remoteIdentifier, length, data);
                    break;
                default:
                    return false;
            }

            return true;
        }

        public override bool HandleCommandRejected(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data)
        {
            // A reject is matched by the identifier of our request, and the rejected marker wakes
            // the waiter so SendDisconnectionRequestAsync returns false instead of running into
            // its timeout.
            if (opcode == L2CapSignallingOpcode.DisconnectionRequest)
            {
                Logger.Error("Received Command Reject on Disconnect Request");

                // inform waiters the disconnect request was rejected
                _ = _signallingResponseQueue.FindSignalCommand(connectionHandle, remoteIdentifier, opcode, new L2CapSignallingDisconnectResponse_Rejected(remoteIdentifier));
            }

            //
            // Return false to allow commands to be continued to be processed in case multiple commands were sent in single packet
            //
            return false;
        }

        public async Task<bool> SendDisconnectionRequestAsync(ConnectionHandle connectionHandle, ushort sourceCid, ushort destinationCid, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            // A fixed channel cannot be closed through this exchange, so the request is refused
            // locally before any identifier is used.
            if (_l2CapLayer.IsFixedChannel(sourceCid))
            {
                Logger.Error("Cannot send L2CAP Signalling Disconnection Request for fixed channel {0}", (L2CapChannels)sourceCid);
                throw new InvalidOperationException($"Cannot send L2CAP Signalling Disconnection Request for fixed channel {(L2CapChannels)sourceCid}");
            }

            var identifier = HandlerHelpers.GetNextIdentifier(_sendDisconnectIdentifierLock, ref _sendDisconnectIdentifier);

            // The waiter is registered before the request is sent, so a response that arrives
            // before the send completes still finds it.
            using (var waiter = _signallingResponseQueue.GetWaiterForCommand<L2CapSignallingDisconnectResponse>(connectionHandle, identifier, L2CapSignallingOpcode.DisconnectionResponse))
            {
                await _l2CapSignallingLink.SendDisconnectRequestAsync(connectionHandle, identifier, sourceCid, destinationCid, cancellationToken).ConfigureAwait(false);

                // This is a synchronous wait, and a null result is the timeout case handled below.
                var rsp = waiter.WaitForResponse(timeout);

                if (rsp == null)
                {
                    throw new L2CapWaitTimeoutException("Timeout waiting for response to L2CAP Signalling Disconnection Response");
                }

                if (rsp is L2CapSignallingDisconnectResponse_Rejected)
                {
                    Logger.Error("Disconnect Request rejected!");
                    return false;
                }

                // The response must echo both CIDs of the request; a mismatch on either yields
                // false rather than an exception, so only a timeout throws.
                if (rsp.SourceCid != sourceCid)
                {
                    Logger.Warn("Received L2CAP Signalling Disconnection Response with mismatching Source CID. Expected: {0}. Response: {1}", sourceCid, rsp);
                    return false;
                }

                if (rsp.DestinationCid != destinationCid)
                {
                    Logger.Warn("Received L2CAP Signalling Disconnection Response with mismatching Destination CID. Expected: {0}. Response: {1}", destinationCid, rsp);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Parses a peer's request and answers it: an invalid-CID reject for a fixed or unknown
        /// destination channel, otherwise the event and then a response. Malformed input is logged
        /// and dropped without any reply.
        /// </summary>
        private async Task HandleDisconnectionRequestAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Reading both CIDs needs bytes 4 to 7 past the 4-byte command header, and the
            // declared length must cover those 4 payload bytes; for example, an 8-byte buffer with
            // length 4 passes, while a 6-byte buffer is dropped.
            if ((data.Length < 8) || (length < 4))
            {
                Logger.Error("Received invalid L2CAP Signaling Disconnection Request!");
                return;
            }

            // The destination CID comes first and names the local channel being closed, which is
            // why the channel checks below use it.
            var destinationCid = BitConverter.ToUInt16(data, 4);
            var sourceCid = BitConverter.ToUInt16(data, 6);

            Logger.Debug("Received L2CAP Signalling Disconnection Request. Destination CID: {0}, Source CID: {1}", destinationCid, sourceCid);

            if (_l2CapLayer.IsFixedChannel(destinationCid))
            {
                Logger.Error("Received L2CAP Signalling Disconnection Request for fixed channel {0}. Sending reject!", (L2CapChannels)destinationCid);

                await _l2CapSignallingLink.SendCommandRejectInvalidCidResponseAsync(connectionHandle, remoteIdentifier, sourceCid, destinationCid, cancellationToken).ConfigureAwait(false);
            }
            else if (_l2CapLayer.IsChannelActive(destinationCid))
            {
                Logger.Debug("Destination CID {0} found", destinationCid);

                // Subscribers finish before the response is sent, so their work completes before
                // the peer sees the channel confirmed closed.
                await InvokeDisconnectRequestHandlerAsync(sourceCid, destinationCid, cancellationToken).ConfigureAwait(false);

                await _l2CapSignallingLink.SendDisconnectResponseAsync(connectionHandle, remoteIdentifier, sourceCid, destinationCid, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Logger.Error("Destination CID {0} not found", destinationCid);

                await _l2CapSignallingLink.SendCommandRejectInvalidCidResponseAsync(connectionHandle, remoteIdentifier, sourceCid, destinationCid, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task InvokeDisconnectRequestHandlerAsync(ushort scid, ushort dcid, CancellationToken cancellationToken)
        {
            // Handlers are started in the TaskRun mode with both CIDs, and the cancellation token
            // is passed along.
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnDisconnectRequest), OnDisconnectRequest, new OnDisconnectRequestEventArgs(scid, dcid), InvokeMethodAsync.TaskRun, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the same layout checks as a request, then hands the response to the queue under
        /// its identifier, where the waiter in SendDisconnectionRequestAsync compares the CIDs.
        /// </summary>
        private void HandleDisconnectionResponse(ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if ((data.Length < 8) || (length < 4))
            {
                Logger.Error("Received invalid L2CAP Signaling Disconnection Response!");
                return;
            }

            var destinationCid = BitConverter.ToUInt16(data, 4);
            var sourceCid = BitConverter.ToUInt16(data, 6);

            Logger.Debug("Received L2CAP Signalling Disconnection Response. Destination CID: {0}, Source CID: {1}, identifier: {2}", destinationCid, sourceCid, remoteIdentifier);

            var disconnectRsp = new L2CapSignallingDisconnectResponse(remoteIdentifier, sourceCid, destinationCid);

            // False means no waiter is registered for this handle, identifier and opcode, so the
            // response is only logged.
            if (!_signallingResponseQueue.FindSignalCommand(connectionHandle, remoteIdentifier, L2CapSignallingOpcode.DisconnectionResponse, disconnectRsp))
            {
                Logger.Warn($"Failed to find Disconnect Response listener for Connection Handle: {connectionHandle}");
            }
        }
    }
}
