/*
 * Handles the LE credit-based part of L2CAP signalling in both directions. Incoming commands enter
 * through HandleOpcodeAsync: peer connection requests are parsed and raised as
 * OnLeCreditBasedConnectionRequest, responses are parsed and handed to the response queue to
 * complete a pending waiter, and flow-control credits are forwarded to the dynamic channel
 * dispatcher. Credit packages that the dispatcher passes back through OnPacketDispatch are
 * re-raised as OnLeFlowControlCredit. Outgoing commands take an identifier from a per-command
 * counter and go out over the signalling link; connection requests first register a waiter and
 * then block until the reply arrives or the timeout runs out.
 */
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Logging;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    internal sealed class LeCreditBasedConnectionHandler : L2CapSignallingHandlerBase, ILeCreditBasedConnectionHandler
    {
        #region Fields

        /// <summary>
        /// Resolved from LogManager on every access rather than cached in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<LeCreditBasedConnectionHandler>();

        private readonly IL2CapSignallingLink _l2CapSignallingLink;
        private readonly IL2CapSignallingResponseQueue _signallingResponseQueue;
        private readonly IDynamicChannelDispatcher _dynamicChannelDispatcher;

        /// <summary>
        /// Identifier counters for outgoing commands, advanced only through
        /// HandlerHelpers.GetNextIdentifier while holding the matching lock, so connection requests
        /// and credit packets draw from two independent sequences.
        /// </summary>
        private byte _connectionRequestIdentifier;
        private byte _flowControlIdentifier;

        private readonly object _connectionRequestIdentifierLock;
        private readonly object _flowControlIdentifierLock;

        #endregion Fields

        #region Events

        /// <summary>
        /// Raised for each credit package the dispatcher hands back; if a subscriber leaves Handled
        /// unset, a debug line is logged.
        /// </summary>
        public event AsyncEventHandler<DynamicDispatchedPacketEventArgs> OnLeFlowControlCredit;
        /// <summary>
        /// Carries the parsed request fields and the peer's identifier; the connection handle is
        /// not part of the arguments.
        /// </summary>
        public event AsyncEventHandler<LeCreditBasedConnectionRequestEventArgs> OnLeCreditBasedConnectionRequest;

        #endregion Events

        #region Constructors and Destructor

        /// <summary>
        /// All three dependencies are required; a null one throws ArgumentNullException before any
        /// subscription is made, so a failed construction leaves the dispatcher untouched.
        /// </summary>
        public LeCreditBasedConnectionHandler(IL2CapSignallingLink l2CapSignallingLink, IL2CapSignallingResponseQueue signallingResponseQueue, IDynamicChannelDispatcher dynamicChannelDispatcher)
        {
            _l2CapSignallingLink = l2CapSignallingLink ?? throw new ArgumentNullException(nameof(l2CapSignallingLink));
            _signallingResponseQueue = signallingResponseQueue ?? throw new ArgumentNullException(nameof(signallingResponseQueue));
            _dynamicChannelDispatcher = dynamicChannelDispatcher ?? throw new ArgumentNullException(nameof(dynamicChannelDispatcher));

            _connectionRequestIdentifierLock = new object();
            _flowControlIdentifierLock = new object();

            // From here on the dispatcher holds a reference to this handler until Dispose removes
            // the subscription.
            _dynamicChannelDispatcher.OnPacketDispatch += DynamicChannelDispatcherOnPacketDispatchAsync;
        }

        #endregion Constructors and Destructor

        #region Protected Methods

        #region IL2CapSignallingHandler Members

        /// <summary>
        /// Returns true for the three credit-based opcodes even when the payload is too short and
        /// only an error is logged, and returns false for any other opcode without reading data.
        /// Null data for a handled opcode throws ArgumentNullException from the parser. length is
        /// not used; the parsers check data.Length instead.
        /// </summary>
        public override async Task<bool> HandleOpcodeAsync(L2CapSignallingOpcode opcode,
            ConnectionHandle connectionHandle,
            byte remoteIdentifier,
            int length,
            byte[] data,
            CancellationToken cancellationToken)
        {
            switch (opcode)
            {
                case L2CapSignallingOpcode.LeCreditBasedConnectionRequest:
                    // Awaited, so the request event's subscriber has finished before this returns
                    // true.
                    await HandleLeCreditBasedConnectionRequestAsync(connectionHandle, remoteIdentifier, data, cancellationToken).ConfigureAwait(false);
                    return true;

                case L2CapSignallingOpcode.LeCreditBasedConnectionResponse:
                    // Synchronous, because completing the matching waiter needs no await.
                    HandleLeCreditBasedConnectionResponse(connectionHandle, remoteIdentifier, data);
                    return true;

                case L2CapSignallingOpcode.LeFlowControlCredit:
                    await HandleLeFlowControlCreditAsync(connectionHandle, remoteIdentifier, data, cancellationToken).ConfigureAwait(false);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only rejections of LeCreditBasedConnectionRequest and LeFlowControlCredit are looked up
        /// in the response queue: a match returns true, and no match logs a warning and returns
        /// false. Any other opcode returns false without logging, and length and data are never
        /// read.
        /// </summary>
        public override bool HandleCommandRejected(L2CapSignallingOpcode opcode,
            ConnectionHandle connectionHandle,
            byte remoteIdentifier,
            int length,
            byte[] data)
        {
            L2CapSignallingResponseBase response = null;

            switch (opcode)
            {
                case L2CapSignallingOpcode.LeCreditBasedConnectionRequest:
                    response = new LeCreditBasedConnectionResponse_Rejected();
                    break;

                case L2CapSignallingOpcode.LeFlowControlCredit:
                    response = new LeFlowControlCreditResponse_Rejected();
                    break;
            }

            if (response is not null)
            {
                var match = _signallingResponseQueue.FindSignalCommand(connectionHandle, remoteIdentifier, L2CapSignallingOpcode.LeCreditBasedConnectionResponse, new LeCreditBasedConnectionResponse_Rejected());
                if (match)
                {
                    return true;
                }

                Logger.Warn("Received Connection-Oriented Connection Reject that does not match a request");
            }

            return false;
        }

        #endregion IL2CapSignallingHandler Members

        #region ILeCreditBasedConnectionHandler Members

        /// <summary>
        /// Sends one connection request and returns the peer's response. Any non-null response is
        /// returned without checking its result code, so callers must inspect it; a null from the
        /// waiter means the timeout ran out and becomes LeCreditBasedTimeoutException. The using
        /// block disposes the waiter on both the return path and the throw path.
        /// </summary>
        public async Task<LeCreditBasedConnectionResponse> SendLeCreditBasedConnectionRequestAsync(
            ConnectionHandle connectionHandle,
            ushort lePsm,
            ushort sourceCid,
            ushort maxSduSize,
            ushort maxPduSize,
            ushort initialCredits,
            TimeSpan connectTimeout,
            CancellationToken cancellationToken)
        {
            // Taken first, so the logged, registered and sent identifiers are the same value.
            byte identifier = HandlerHelpers.GetNextIdentifier(_connectionRequestIdentifierLock, ref _connectionRequestIdentifier);

            // Checked first, so the format arguments are neither boxed nor collected into an array
            // when API logging is off.
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger,
                    "SendLeCreditBasedConnectionRequest():\r\n" +
                    "\tConnectionHandle  : {0}\r\n" +
                    "\tIdentifier        : {1}\r\n" +
                    "\tLE_PSM            : 0x{2:X}\r\n" +
                    "\tSource CID        : {3}\r\n" +
                    "\tMax SDU Size      : {4}\r\n" +
                    "\tMax PDU Size      : {5}\r\n" +
                    "\tInitial Credits   : {6}\r\n" +
                    "(with timeout {7}",
                    connectionHandle.Value,
                    identifier,
                    lePsm,
                    sourceCid,
                    maxSduSize,
                    maxPduSize,
                    initialCredits,
                    connectTimeout);
            }

            // The waiter is registered before the request is sent, so a reply that arrives before
            // the send completes still finds it.
            using (var waiter = _signallingResponseQueue.GetWaiterForCommand<LeCreditBasedConnectionResponse>(
                connectionHandle,
                identifier,
                L2CapSignallingOpcode.LeCreditBasedConnectionResponse))
            {
                await _l2CapSignallingLink.SendLeCreditBasedConnectionRequestAsync(connectionHandle,
                    identifier,
                    lePsm,
                    sourceCid,
                    maxSduSize,
                    maxPduSize,
                    initialCredits,
                    cancellationToken).ConfigureAwait(false);

                // A plain synchronous call: the thread running this async method stays here until
                // a response arrives or connectTimeout elapses, and cancellationToken is not
                // passed to this wait.
                var response = waiter.WaitForResponse(connectTimeout);
                if (response is null)
                {
                    throw new LeCreditBasedTimeoutException("Timeout waiting for response to L2CAP Signalling LE Credit Based Connect Response");
                }

                return response;
            }
        }

        /// <summary>
        /// Sends a credit grant with a fresh identifier; no waiter is registered, so the task
        /// completes when the link finishes sending and nothing from the peer is awaited.
        /// </summary>
        public async Task SendLeFlowControlCreditAsync(ConnectionHandle connectionHandle,
            ushort sourceCid,
            ushort credits,
            CancellationToken cancellationToken)
        {
            byte identifier = HandlerHelpers.GetNextIdentifier(_flowControlIdentifierLock, ref _flowControlIdentifier);

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
#pragma warning disable CA2254 // Template should be a static expression
                ApiLoggingHelpers.LogApiCallSimple(Logger, "SendLeFlowControlCredit(Connection Handle: {0}, Source CID: {1}, Credits: {2}):\r\n", connectionHandle.Value, sourceCid, credits);
#pragma warning restore CA2254 // Template should be a static expression
            }

            await _l2CapSignallingLink.SendLeFlowControlCreditEventAsync(connectionHandle, identifier, sourceCid, credits, cancellationToken).ConfigureAwait(false);
        }

        #endregion ILeCreditBasedConnectionHandler Members

        #region Private Methods

        /// <summary>
        /// Parses a peer connection request and raises it as an event; a short buffer is logged and
        /// dropped, and this method sends no reply in either case.
        /// </summary>
        private async Task HandleLeCreditBasedConnectionRequestAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, byte[] data, CancellationToken cancellationToken)
        {
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Fields start at offset 4 and five two-byte fields follow, so 4 + 5 × 2 = 14 bytes
            // are needed; a 13-byte buffer stops here.
            if (data.Length < 14)
            {
                Logger.Error("Received invalid L2CAP Signaling LE Credit Based Connection Request!");
                return;
            }

            // BitConverter reads in the host's byte order: offset 4 is the PSM, 6 the source CID,
            // 8 the max SDU, 10 the max PDU and 12 the initial credits.
            ushort lePsm = BitConverter.ToUInt16(data, 4);
            ushort sourceCid = BitConverter.ToUInt16(data, 6);
            ushort maxSduSize = BitConverter.ToUInt16(data, 8);
            ushort maxPduSize = BitConverter.ToUInt16(data, 10);
            ushort initialCredits = BitConverter.ToUInt16(data, 12);

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiEvent(Logger,
                    LogLevelVerbosity.Normal,
                    "LE Credit Based Connection Request received:\r\n" +
                    "\tConnectionHandle  : {0}\r\n" +
                    "\tIdentifier        : {1}\r\n" +
                    "\tPSM               : {2}\r\n" +
                    "\tSource CID        : {3}\r\n" +
                    "\tSDU Size          : {4}\r\n" +
                    "\tPDU Size          : {5}\r\n" +
                    "\tInitial Credits   : {6}",
                    connectionHandle.Value,
                    remoteIdentifier,
                    lePsm,
                    sourceCid,
                    maxSduSize,
                    maxPduSize,
                    initialCredits);
            }

            // With no subscriber, the request is only logged and no event arguments are built.
            if (OnLeCreditBasedConnectionRequest is not null)
            {
                LeCreditBasedConnectionRequestEventArgs eventArgs = new LeCreditBasedConnectionRequestEventArgs(remoteIdentifier, lePsm, sourceCid, maxSduSize, maxPduSize, initialCredits);
                await InvokeOnLeCreditBasedConnectionRequestAsync(eventArgs, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Parses a peer response and completes the waiter registered by
        /// SendLeCreditBasedConnectionRequestAsync; a null buffer throws, and one shorter than 14
        /// bytes is logged and dropped, so that waiter gets nothing from this call.
        /// </summary>
        private void HandleLeCreditBasedConnectionResponse(ConnectionHandle connectionHandle, byte remoteIdentifier, byte[] data)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));

            if (data.Length < 14)
            {
                Logger.Error("Received invalid L2CAP Signaling LE Credit Based Connection Response!");
                return;
            }

            // Same 14-byte layout as the request: offset 4 is the destination CID, 6 the MTU, 8
            // the MPS, 10 the initial credits and 12 the result code.
            ushort destinationCid = BitConverter.ToUInt16(data, 4);
            ushort mtuValue = BitConverter.ToUInt16(data, 6);
            ushort mpsValue = BitConverter.ToUInt16(data, 8);
            ushort initialCredits = BitConverter.ToUInt16(data, 10);
            LeCreditBasedConnectionResult result = (LeCreditBasedConnectionResult)BitConverter.ToUInt16(data, 12);

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiEvent(
                    Logger,
                    LogLevelVerbosity.Normal,
                    $"LE Credit Based Connection Response received:\r\n" +
                    $"\tConnectionHandle  : {connectionHandle.Value}\r\n" +
                    $"\tIdentifier        : {remoteIdentifier}\r\n" +
                    $"\tDestination CID   : {destinationCid}\r\n" +
                    $"\tSDU Size          : {mtuValue}\r\n" +
                    $"\tPDU Size          : {mpsValue}\r\n" +
                    $"\tInitial Credits   : {initialCredits}\r\n" +
                    $"\tResult            : {LeCreditBasedConnectionResultCodeMapper.MapResultCodeToString(result)} (0x{(ushort)result:X})");
            }

            L2CapSignallingResponseBase response;

            // A zero result keeps every parsed field in the response; any non-zero result builds a
            // response holding only the result code, discarding the CID, MTU, MPS and credits read
            // above.
            if (result == 0)
            {
                response = new LeCreditBasedConnectionResponse(remoteIdentifier, destinationCid, mtuValue, mpsValue, initialCredits);
            }
            else
            {
                response = new LeCreditBasedConnectionResponse(result);
            }
            // Matched by connection handle, identifier and response opcode, so the reply's
            // identifier must equal the one the request was sent with; an unmatched reply is
            // logged and otherwise ignored.
            var match = _signallingResponseQueue.FindSignalCommand(connectionHandle, remoteIdentifier, L2CapSignallingOpcode.LeCreditBasedConnectionResponse, response);
            if (!match)
            {
                Logger.Warn($"Received Connection-Oriented Connection Response that does not match a request: {response}");
            }
        }

        /// <summary>
        /// Needs 4 + 2 × 2 = 8 bytes: the channel ID at offset 4 and the credit count at 6. Credits
        /// are not applied here but forwarded to the dispatcher together with the peer's
        /// identifier.
        /// </summary>
        private async Task HandleLeFlowControlCreditAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, byte[] data, CancellationToken cancellationToken)
        {
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (data.Length < 8)
            {
                Logger.Error("Received invalid L2CAP Signaling LE Credit Control Flow packet!");
                return;
            }

            ushort cid = BitConverter.ToUInt16(data, 4);
            ushort credits = BitConverter.ToUInt16(data, 6);

            Logger.Debug($"Dispatching LE Credit Control Flow packet (connectionHandle: {connectionHandle}, cid: {cid}) with credits: {credits}");

            await _dynamicChannelDispatcher.DispatchFlowControlCreditsAsync(connectionHandle, cid, remoteIdentifier, credits, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Only QueuedCreditPackage packets lead to OnLeFlowControlCredit; other package types are
        /// ignored. Handled is read after the event call is awaited, so a subscriber must set it
        /// before its handler task completes.
        /// </summary>
        private async Task DynamicChannelDispatcherOnPacketDispatchAsync(object sender, DynamicDispatchedPacketEventArgs e, CancellationToken cancellationToken)
        {
            QueuedPackage queuedPackage = e.Packet;

            if (queuedPackage is QueuedCreditPackage creditPackage)
            {
                await InvokeOnLeFlowControlCreditAsync(e, cancellationToken).ConfigureAwait(false);
                if (!e.Handled)
                {
                    Logger.Debug($"LE Credit Control Flow packet (cid: {creditPackage.ChannelId}) with credits: {creditPackage.DeltaCredits} not handled!");
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task InvokeOnLeFlowControlCreditAsync(DynamicDispatchedPacketEventArgs args, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnLeFlowControlCredit), OnLeFlowControlCredit, args, InvokeMethodAsync.OnlySubscriber, cancellationToken).ConfigureAwait(false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task InvokeOnLeCreditBasedConnectionRequestAsync(LeCreditBasedConnectionRequestEventArgs args, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnLeCreditBasedConnectionRequest), OnLeCreditBasedConnectionRequest, args, InvokeMethodAsync.OnlySubscriber, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the base disposal first; on explicit disposal it then clears the
        /// OnLeFlowControlCredit subscribers and unsubscribes from the dispatcher, so further
        /// packet dispatches no longer reach this instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                OnLeFlowControlCredit = null;
                _dynamicChannelDispatcher.OnPacketDispatch -= DynamicChannelDispatcherOnPacketDispatchAsync;
            }
        }

        #endregion Private Methods

        #endregion Protected Methods
    }
}
