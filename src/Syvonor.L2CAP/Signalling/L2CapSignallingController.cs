/*
 * Opens and accepts LE credit-based connection-oriented L2CAP channels for one connection.
 * Outgoing requests get a local CID (reserved or checked), register it with the dispatcher and
 * send the request under a gate. On success they subscribe the CID and store a
 * ConnectionOrientedChannel. Incoming requests arrive through the signalling handler's event, get
 * a reserved local CID under the same gate, and are offered to OnCreateChannelRequest subscribers.
 * A ChannelAcceptor then calls back to accept or reject, and either choice sends the response. All
 * created channels live in one map keyed by the peer's CID, which RemoveChannel and Dispose empty.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.L2CAP.Signalling.Handlers;
using Syvonor.Logging;

namespace Syvonor.L2CAP.Signalling
{
    public class L2CapSignallingController : BaseController, IL2CapSignallingController
    {
        /// <summary>
        /// Each access asks LogManager for the logger. ValidateAll returns it so the base
        /// constructor can receive it.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<L2CapSignallingController>();

        private readonly IL2CapLayer _l2CapLayer;
        private readonly IL2CapSignalling _l2CapSignalling;
        private readonly IDynamicChannelDispatcher _dynamicChannelDispatcher;
        private readonly ILeCreditBasedConnectionHandler _leCreditBasedConnectionHandler;
        /// <summary>
        /// Keyed by the peer's CID, not the local one, so RemoveChannel must be given that CID.
        /// Both creation paths write with the indexer, so a repeated peer CID replaces the stored
        /// channel without disposing the previous one.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, IConnectionOrientedChannel> _dynamicChannels;
        /// <summary>
        /// A gate of count one. It keeps the outgoing send-and-subscribe step and the incoming CID
        /// reservation from running at the same time.
        /// </summary>
        private readonly SemaphoreSlim _connectionRequestSemaphore;
        /// <summary>
        /// Read when each channel is built and passed into its constructor. Replacing it through
        /// the setter affects only channels created afterwards.
        /// </summary>
        private ConnectionOrientedChannelSettings _settings;

        public ConnectionOrientedChannelSettings Settings
        {
            get => _settings;
            set
            {
                _settings = value ?? throw new ArgumentNullException(nameof(value));
                Logger.Debug($"Setting new Connection Oriented Settings: {_settings}");
            }
        }

        #region IL2CapSignallingController implementation

        public event AsyncEventHandler<DynamicChannelCreateRequestEventArgs> OnCreateChannelRequest;

        /// <summary>
        /// ValidateAll runs its null checks before the base constructor executes. The dispatcher is
        /// checked separately in the body, so a null dispatcher throws only after those three
        /// checks pass.
        /// </summary>
        public L2CapSignallingController(IConnectionInfo connectionInfo, IL2CapLayer l2CapLayer, IL2CapSignalling l2CapSignalling, IDynamicChannelDispatcher dynamicChannelDispatcher)
            : base(ValidateAll(connectionInfo, l2CapLayer, l2CapSignalling), connectionInfo)
        {
            _l2CapLayer = l2CapLayer;
            _l2CapSignalling = l2CapSignalling;
            _dynamicChannelDispatcher = dynamicChannelDispatcher ?? throw new ArgumentNullException(nameof(dynamicChannelDispatcher));

            _dynamicChannels = new ConcurrentDictionary<ushort, IConnectionOrientedChannel>();
            _connectionRequestSemaphore = new SemaphoreSlim(1, 1);
            _settings = new ConnectionOrientedChannelSettings();

            _leCreditBasedConnectionHandler = l2CapSignalling.GetSignallingHandler<ILeCreditBasedConnectionHandler>(true);
            // From here on, incoming connection requests from the peer reach
            // OnLeCreditBasedConnectionRequestAsync.
            _leCreditBasedConnectionHandler.OnLeCreditBasedConnectionRequest += OnLeCreditBasedConnectionRequestAsync;

            ControllerLogDebug("Instantiating {0}(Connection Handle: {1})", GetType().Name, ConnectionInfo.ConnectionHandle);
        }

        /// <summary>
        /// Rejects zero and any value not defined in StandardPsm, then forwards the numeric value
        /// to the ushort overload.
        /// </summary>
        public async Task<IConnectionOrientedChannel> SendLeCreditBasedConnectionRequestAsync(StandardPsm lePsm, ushort sourceCid, ushort maxSduSize, ushort maxPduSize, ushort initialCredits, TimeSpan connectTimeout, CancellationToken cancellationToken)
        {
            if (lePsm == 0)
                throw new ArgumentException("Invalid PSM", nameof(lePsm));
            if (!Enum.IsDefined(typeof(StandardPsm), lePsm))
                throw new ArgumentException("Unknown standard PSM", nameof(lePsm));
            return await this.SendLeCreditBasedConnectionRequestAsync((ushort)lePsm, sourceCid, maxSduSize, maxPduSize, initialCredits, connectTimeout, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IConnectionOrientedChannel> SendLeCreditBasedConnectionRequestAsync(ushort lePsm, ushort sourceCid, ushort maxSduSize, ushort maxPduSize, ushort initialCredits, TimeSpan connectTimeout, CancellationToken cancellationToken)
        {
            // Both sizes are checked before any CID is reserved. For example, maxSduSize 22 throws
            // here and leaves nothing to release.
            if (maxSduSize < 23)
                throw new ArgumentOutOfRangeException(nameof(maxSduSize), "Max SDU size must be at least 23 bytes");

            if (maxPduSize < 23)
                throw new ArgumentOutOfRangeException(nameof(maxPduSize), "Max PDU size must be at least 23 bytes");

            // A sourceCid of 0 means a fresh CID is taken from the layer; any other value must not
            // already be active. reservedCid records whether this call still holds a reservation
            // it must give back on failure. It is cleared once the CID is subscribed or released.
            var reservedCid = sourceCid == 0;
            if (reservedCid)
            {
                sourceCid = _l2CapLayer.ReserveNextAvailableChannel();
            }
            else
            {
                ValidateLocalCid(sourceCid);
            }

            try
            {
                ApiLoggingHelpers.LogApiCall(Logger,
                    "SendLeCreditBasedConnectionRequest(LE_PSM: {0}, sourceCID: {1}, maxSduSize: {2}, maxPduSize: {3}, initialCredits: {4})",
                    lePsm, sourceCid, maxSduSize, maxPduSize, initialCredits);

                // Registered before the request is sent. A failure response or a time-out cancels
                // this registration.
                _dynamicChannelDispatcher.RegisterNewChannel(ConnectionInfo.ConnectionHandle, sourceCid);

                // Declared outside the gated block so the channel objects can be built from them
                // after the semaphore is released.
                LeCreditBasedConnectionResponse response;
                IL2CapChannel assignedSource;

                // If cancellation fires while waiting, the resulting exception falls to the
                // general catch below, which releases a reserved CID and wraps the error.
                await _connectionRequestSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    response = await _leCreditBasedConnectionHandler.SendLeCreditBasedConnectionRequestAsync(ConnectionInfo.ConnectionHandle, lePsm, sourceCid, maxSduSize, maxPduSize, initialCredits, connectTimeout, cancellationToken).ConfigureAwait(false);

                    // On failure the reservation is returned and the dispatcher registration
                    // cancelled. The LeCreditBasedConnectionRequestException thrown here passes
                    // both catch clauses unchanged: the first catches only time-outs, and the
                    // second's filter excludes this type.
                    if (!response.IsSuccess)
                    {
                        if (reservedCid)
                        {
                            _l2CapLayer.RemoveReservedChannel(sourceCid);
                            reservedCid = false;
                        }
                        _dynamicChannelDispatcher.CancelNewChannel(ConnectionInfo.ConnectionHandle, sourceCid);
                        throw new LeCreditBasedConnectionRequestException("Send LE Credit Based Connection Request failed: " + response.StatusMessage, response.Result);
                    }

                    // A duplicate peer CID is only logged. The assignment further down replaces
                    // the stored channel.
                    if (_dynamicChannels.ContainsKey(response.DestinationCid))
                    {
                        Logger.Warn($"Le Credit Based Connection Request: Returned Destination-CID {response.DestinationCid} which is already in use. Will be overwritten!");
                    }

                    // Subscribing turns the reservation into an active channel. Clearing the flag
                    // stops the catch clauses from removing a CID that is now in use.
                    assignedSource = _l2CapLayer.SubscribeToChannel(ConnectionInfo.ConnectionHandle, sourceCid, maxSduSize, maxPduSize);
                    reservedCid = false;
                }
                finally
                {
                    // The gate covers only the exchange and subscription; building the channel
                    // objects happens outside it.
                    _connectionRequestSemaphore.Release();
                }

                var receiverSduSize = response.SduSize;
                var receiverPduSize = response.PduSize;
                // Models the peer's side using the sizes from the response. The next line pairs it
                // with the subscribed local channel, our initialCredits and the peer's granted
                // credits.
                var receiverSource = new L2CapConnectionOrientedChannel(ConnectionInfo.ConnectionHandle, response.DestinationCid, _l2CapLayer, receiverSduSize, receiverPduSize, false, _dynamicChannelDispatcher, "<destination>");
                var assignedDestination = new ConnectionOrientedChannel(_l2CapSignalling, ConnectionInfo.ConnectionHandle, assignedSource, receiverSource, Settings, initialCredits, response.InitialCredits);

                _dynamicChannels[response.DestinationCid] = assignedDestination;

                return assignedDestination;
            }
            catch (LeCreditBasedTimeoutException)
            {
                if (reservedCid)
                {
                    _l2CapLayer.RemoveReservedChannel(sourceCid);
                }
                _dynamicChannelDispatcher.CancelNewChannel(ConnectionInfo.ConnectionHandle, sourceCid);
                throw;
            }
            catch (Exception ex) when (!(ex is LeCreditBasedTimeoutException) && !(ex is LeCreditBasedConnectionRequestException))
            {
                // Any other error releases a reserved CID and is wrapped in
                // LeCreditBasedConnectionException, keeping the original as the inner exception.
                if (reservedCid)
                {
                    _l2CapLayer.RemoveReservedChannel(sourceCid);
                }
                throw new LeCreditBasedConnectionException(ex, "Error in Send LE Credit Based Connection Request: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The packet handler is attached before the destination CID is activated. Queued packets
        /// the dispatcher releases during that activation are therefore seen, and credit packages
        /// become receiver credits on the channel. The handler is detached before the source CID is
        /// activated, so that second activation gets no credit handling here.
        /// </summary>
        public async Task ActivateChannelAsync(IConnectionOrientedChannel channel, CancellationToken cancellationToken)
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));

            AsyncEventHandler<DynamicDispatchedPacketEventArgs> packetDispatchHandler = async (sender, e, eventCancellationToken) =>
            {
                if (e.MatchChannel(ConnectionHandle, channel.Destination.Cid))
                {
                    // Other queued packet types are only logged and not marked handled.
                    if (e.Packet is QueuedCreditPackage queuedCredit)
                    {
                        Logger.Debug($"Delayed-adding queued up credits for channel: {queuedCredit}");
                        await channel.AddReceiverCreditsAsync(queuedCredit.DeltaCredits, eventCancellationToken).ConfigureAwait(false);
                        e.Handled = true;
                    }
                    else
                    {
                        Logger.Warn($"Received unknown queued-package for channel: {e.Packet}");
                    }
                }
            };

            _dynamicChannelDispatcher.OnPacketDispatch += packetDispatchHandler;

            try
            {
                await _dynamicChannelDispatcher.ActivateChannelAsync(ConnectionHandle, channel.Destination.Cid, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _dynamicChannelDispatcher.OnPacketDispatch -= packetDispatchHandler;
            }

            await _dynamicChannelDispatcher.ActivateChannelAsync(ConnectionHandle, channel.Source.Cid, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing CID logs a warning and returns without throwing. A found channel is removed
        /// before it is disposed.
        /// </summary>
        public void RemoveChannel(ushort destinationCid)
        {
            if (!_dynamicChannels.TryRemove(destinationCid, out var controller))
            {
                Logger.Warn($"Failed to remove channel with Destination-CID {destinationCid}. Not found!");
                return;
            }
            controller.Dispose();
        }

        #endregion

        /// <summary>
        /// Checks the peer's CID, reserves a local CID, and offers the request to subscribers. The
        /// peer always gets an answer: a reject for a CID clash, a subscriber's accept or reject,
        /// or LePsmNotSupported when no subscriber handles it.
        /// </summary>
        private async Task OnLeCreditBasedConnectionRequestAsync(object sender, LeCreditBasedConnectionRequestEventArgs e, CancellationToken cancellationToken)
        {
            Logger.Debug($"LeCreditBasedConnectionRequest received: {e}");

            using (var destinationChannelData = new DynamicChannelData(e.SourceCid, e.SduSize, e.PduSize, e.InitialCredits))
            {
                try
                {
                    // The peer's source CID is checked against locally active channels. A clash
                    // surfaces as InvalidOperationException and is answered with
                    // SourceCidAlreadyAllocated; the acceptor is built only to send that reject.
                    ValidateLocalCid(destinationChannelData.Cid);
                }
                catch (InvalidOperationException)
                {
                    var acceptor = new ChannelAcceptor(this, destinationChannelData, e.Identifier);
                    acceptor.RejectConnection(LeCreditBasedConnectionResult.SourceCidAlreadyAllocated);
                    return;
                }

                var isHandledByClient = false;
                // With no subscribers this block is skipped, isHandledByClient stays false, and
                // LePsmNotSupported is sent below.
                if (OnCreateChannelRequest != null)
                {
                    var acceptor = new ChannelAcceptor(this, destinationChannelData, e.Identifier);
                    var args = new DynamicChannelCreateRequestEventArgs(acceptor, e.Identifier, e.Psm, destinationChannelData);

                    await _connectionRequestSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // The reserved CID goes into the request's local data, so a subscriber
                        // that accepts subscribes on exactly this CID.
                        args.LocalChannelData.Cid = _l2CapLayer.ReserveNextAvailableChannel();
                    }
                    finally
                    {
                        _connectionRequestSemaphore.Release();
                    }

                    // Subscribers are started in parallel and awaited. Their accept or reject
                    // calls go through the acceptor and send the response themselves.
                    await EventHelpers.InvokeUserEventAsync(this, nameof(OnCreateChannelRequest), OnCreateChannelRequest, args, InvokeMethodAsync.StartParallel, cancellationToken).ConfigureAwait(false);
                    isHandledByClient = args.IsHandledByClient;
                    // A rejected or unhandled request gives its reserved CID back. Acceptance keeps
                    // it for the subscribed channel.
                    if (args.IsConnectionRejected || !isHandledByClient)
                    {
                        _l2CapLayer.RemoveReservedChannel(args.LocalChannelData.Cid);
                    }
                }

                if (!isHandledByClient)
                {
                    Logger.Debug($"Channel connection request not handled by the client. Will send {LeCreditBasedConnectionResult.LePsmNotSupported}.");
                    // A refusal carries zero for CID, sizes and credits; only the result code
                    // matters.
                    SendLeCreditBasedConnectionResponse(ConnectionInfo.ConnectionHandle, e.Identifier, 0, 0, 0, 0, LeCreditBasedConnectionResult.LePsmNotSupported);
                }
            }
        }

        /// <summary>
        /// Called when a subscriber accepts. It subscribes the local CID with the subscriber's
        /// sizes and builds the peer-side channel from the request's sizes. The pair is stored
        /// under the peer's CID, and only then is the success response sent with the local
        /// parameters.
        /// </summary>
        private IConnectionOrientedChannel AcceptConnectionCallback(MutableDynamicChannelData localChannelData, DynamicChannelData destinationChannelData, byte remoteIdentifier)
        {
            Logger.Debug($"User accepted connection request with parameters:\r\n\t{localChannelData}");

            var receiverPduSize = destinationChannelData.PduSize;
            var receiverSduSize = destinationChannelData.SduSize;
            var assignedSource = _l2CapLayer.SubscribeToChannel(ConnectionInfo.ConnectionHandle, localChannelData.Cid, localChannelData.SduSize, localChannelData.MpsSize);
            var receiverSource = new L2CapConnectionOrientedChannel(ConnectionInfo.ConnectionHandle, destinationChannelData.Cid, _l2CapLayer, receiverSduSize, receiverPduSize, false, _dynamicChannelDispatcher, "<destination>");
            var assignedDestination = new ConnectionOrientedChannel(_l2CapSignalling, ConnectionInfo.ConnectionHandle, assignedSource, receiverSource, Settings, localChannelData.Credits, destinationChannelData.Credits);

            _dynamicChannels[destinationChannelData.Cid] = assignedDestination;

            SendLeCreditBasedConnectionResponse(ConnectionInfo.ConnectionHandle, remoteIdentifier, localChannelData.Cid, localChannelData.SduSize, localChannelData.MpsSize, localChannelData.Credits, LeCreditBasedConnectionResult.Success);
            return assignedDestination;
        }

        private void RejectConnectionCallback(LeCreditBasedConnectionResult result, byte remoteIdentifier)
        {
            // A reject carries zeros for CID, sizes and credits alongside the chosen result code.
            SendLeCreditBasedConnectionResponse(ConnectionInfo.ConnectionHandle, remoteIdentifier, 0, 0, 0, 0, result);
        }

        private void SendLeCreditBasedConnectionResponse(ConnectionHandle connectionHandle, ushort remoteIdentifier, ushort destinationCid, ushort maxSduSize, ushort maxPduSize, ushort initialCredits, LeCreditBasedConnectionResult result)
        {
            Logger.Debug($"Sending LE Credit-Base Connection response: CID: {destinationCid}, Connection Handle: {connectionHandle}, Result: {result}");
            var actualData = L2CapSignallingPacking.PackLeCreditBasedConnectionResponse(remoteIdentifier, destinationCid, maxSduSize, maxPduSize, initialCredits, result);
            // Fixed channel 5 is the LE signalling channel, which carries the response to the
            // peer.
            _l2CapLayer.SendData(connectionHandle, 5, actualData, null, false, -1);
        }

        /// <summary>
        /// Captures the peer's channel data and request identifier. A later accept or reject then
        /// answers the request it came from.
        /// </summary>
        private class ChannelAcceptor : IDynamicChannelCreateRequestAcceptor
        {
            private readonly L2CapSignallingController _controller;
            private readonly DynamicChannelData _destinationChannelData;
            private readonly byte _remoteIdentifier;

            public ChannelAcceptor(L2CapSignallingController controller, DynamicChannelData destinationChannelData, byte remoteIdentifier)
            {
                _controller = controller;
                _destinationChannelData = destinationChannelData;
                _remoteIdentifier = remoteIdentifier;
            }

            #region IDynamicChannelCreateRequestAcceptor implementation

            public IConnectionOrientedChannel AcceptConnection(MutableDynamicChannelData localChannelData)
            {
                return _controller.AcceptConnectionCallback(localChannelData, _destinationChannelData, _remoteIdentifier);
            }

            public void RejectConnection(LeCreditBasedConnectionResult result)
            {
                _controller.RejectConnectionCallback(result, _remoteIdentifier);
            }

            #endregion
        }

        #region IDisposable implementation

        /// <summary>
        /// Drops all OnCreateChannelRequest subscribers, then disposes every stored channel and
        /// empties the map. With disposing false nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnCreateChannelRequest = null;

                foreach (var controller in _dynamicChannels.Values)
                {
                    controller.Dispose();
                }
                _dynamicChannels.Clear();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Throws InvalidOperationException when the CID is already active, after logging it as an
        /// error. The incoming path relies on this exception type to pick its reject code.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ValidateLocalCid(ushort sourceCid)
        {
            if (_l2CapLayer.IsChannelActive(sourceCid))
            {
                Logger.Error($"L2CAP channel {sourceCid} is already in use");
                throw new InvalidOperationException($"L2CAP channel {sourceCid} is already in use");
            }
        }

        /// <summary>
        /// Runs inside the constructor's base call, so these checks happen before any field is
        /// assigned.
        /// </summary>
        private static ILogger ValidateAll(IConnectionInfo connectionInfo, IL2CapLayer l2CapLayer, IL2CapSignalling l2CapSignalling)
        {
            if (connectionInfo == null)
                throw new ArgumentNullException(nameof(connectionInfo));
            if (l2CapLayer == null)
                throw new ArgumentNullException(nameof(l2CapLayer));
            if (l2CapSignalling == null)
                throw new ArgumentNullException(nameof(l2CapSignalling));
            return Logger;
        }
    }
}
