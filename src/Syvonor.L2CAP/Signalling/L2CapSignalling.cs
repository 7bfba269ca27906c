/*
 * Dispatches L2CAP signalling packets that arrive on one fixed channel to a chain of handlers.
 * Start subscribes to that channel unless the mode is Off, then builds a signalling link and three
 * handlers that share it and the response queue, and wires up the receive callback. Each packet's
 * 4-byte header is checked. A Command Reject goes to the reject path. Any other opcode is offered
 * to each handler in turn until one claims it, and the peer gets a Command Reject if none does.
 * Stop disposes the channel and handlers and empties the handler array.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;
using Syvonor.HCI;
using Syvonor.L2CAP.Signalling.Handlers;
using Syvonor.Logging;

namespace Syvonor.L2CAP.Signalling
{
    public sealed class L2CapSignalling : IL2CapSignalling
    {
        /// <summary>
        /// Only packets on this channel id are processed; data reported for any other id is logged
        /// and dropped.
        /// </summary>
        private const ushort SignallingChannelId = 5;

        private readonly IL2CapLayer _l2CapLayer;
        private readonly IControllerFactory _controllerFactory;
        private readonly IHciLayer _hciLayer;
        private readonly L2CapSignallingMode _mode;
        private readonly IL2CapSignallingResponseQueue _l2CapSignallingResponseQueue;
        private readonly IDynamicChannelDispatcher _dynamicChannelDispatcher;
        private IDisconnectionRequestHandler _disconnectionRequestHandler;


        private IL2CapChannel _l2CapChannel;
        private IL2CapSignallingLink _l2CapSignallingLink;
        /// <summary>
        /// Order matters: dispatch stops at the first handler that reports success.
        /// </summary>
        private IL2CapSignallingHandler[] _incomingHandlers;
        private bool _started;
        private bool _disposed;

        private static ILogger Logger => LogManager.GetLogger<L2CapSignalling>();


        public L2CapSignalling(IL2CapLayer l2CapLayer, 
            IControllerFactory controllerFactory,
            IHciLayer hciLayer,
            IL2CapSignallingResponseQueue l2CapSignallingResponseQueue,
            IDynamicChannelDispatcher dynamicChannelDispatcher,
            NibelungOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            _l2CapLayer = l2CapLayer ?? throw new ArgumentNullException(nameof(l2CapLayer));
            _controllerFactory = controllerFactory ?? throw new ArgumentNullException(nameof(controllerFactory));
            _hciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
            _l2CapSignallingResponseQueue = l2CapSignallingResponseQueue ?? throw new ArgumentNullException(nameof(l2CapSignallingResponseQueue));
            _dynamicChannelDispatcher = dynamicChannelDispatcher ?? throw new ArgumentNullException(nameof(dynamicChannelDispatcher));

            _mode = options.L2CapSignallingMode;
            // Starts empty so that handler lookups and dispatch loops work before Start and when
            // signalling is Off.
            _incomingHandlers = new IL2CapSignallingHandler[0];
        }

        public void Start()
        {
            // A repeated Start is ignored, so the subscription and handlers are created at most
            // once per start/stop cycle.
            if (_started)
            {
                return;
            }

            _started = true;

            // In Off mode no channel is subscribed and _l2CapChannel stays null, which is what
            // makes Stop skip its cleanup.
            if (_mode != L2CapSignallingMode.Off)
            {
                _l2CapChannel = _l2CapLayer.SubscribeToChannel(SignallingChannelId);
                _l2CapSignallingLink = new L2CapSignallingLink(_l2CapChannel);
                // Kept in its own field as well as in the handler array so Stop can clear it
                // separately.
                _disconnectionRequestHandler = new DisconnectionRequestHandler(_l2CapLayer, _l2CapSignallingLink, _l2CapSignallingResponseQueue);
                // Handlers are tried in this order: general handler, disconnection, then LE
                // credit-based connections.
                _incomingHandlers = new IL2CapSignallingHandler[]
                {
                    new L2CapSignallingHandler(_controllerFactory, _hciLayer, _l2CapSignallingLink, _mode),
                    _disconnectionRequestHandler,
                    new LeCreditBasedConnectionHandler(_l2CapSignallingLink, _l2CapSignallingResponseQueue, _dynamicChannelDispatcher)
                };
                // Set after the handler array is filled, so the first callback already sees every
                // handler.
                _l2CapChannel.OnDataReceivedCallback = L2CapChannelOnDataReceived;
                Logger.Debug("L2CAP Signalling up and running!");
            }
            else
            {
                Logger.Debug("L2CAP Signalling not enabled");
            }
        }

        public void Stop()
        {
            if (!_started)
            {
                return;
            }

            _started = false;

            // Null when Start ran in Off mode, in which case there is nothing to release.
            if (_l2CapChannel != null)
            {
                _disconnectionRequestHandler = null;
                _l2CapChannel.Dispose();

                foreach (var handler in _incomingHandlers)
                {
                    handler.Dispose();
                }

                // An empty array makes later lookups miss, and a later Start builds fresh
                // handlers.
                _incomingHandlers = new IL2CapSignallingHandler[0];
                Logger.Debug("L2CAP Signalling stopped");
            }
        }

        /// <summary>
        /// Does a linear scan and returns the first handler whose runtime type is T or derives from
        /// T. Before Start, after Stop or in Off mode, it returns null or throws, depending on
        /// throwOnNotFound.
        /// </summary>
        public T GetSignallingHandler<T>(bool throwOnNotFound) where T : class, IL2CapSignallingHandler
        {
            foreach (var handler in _incomingHandlers)
            {
                if (handler is T requiredHandler)
                {
                    return requiredHandler;
                }
            }

            if (throwOnNotFound)
            {
                throw new InvalidOperationException("Unable to acquire " + typeof(T).Name);
            }

            return null;
        }

        private async Task L2CapChannelOnDataReceived(object sender, L2CapDataReceivedArgs args, CancellationToken cancellationToken)
        {
            if (args.ChannelId != SignallingChannelId)
            {
                Logger.Error("L2CAPSignalling received data not meant for the L2CAPSignaling: {0}", args.ChannelId);
                return;
            }

            await HandleIncomingPacketAsync(args.Data.ToArray(), args.ConnectionHandle, cancellationToken).ConfigureAwait(false);
        }

        private async Task HandleIncomingPacketAsync(byte[] data, ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            // The header is 4 bytes: opcode, identifier and a 16-bit length. For example, on a
            // little-endian host, bytes 0x0A 0x00 at offsets 2 and 3 give length 10.
            if (data.Length < 4)
            {
                Logger.Error("Received invalid L2CAP Signaling data. Too few bytes!");
                return;
            }

            var opcode = (L2CapSignallingOpcode)data[0];
            var remoteIdentifier = data[1];
            // This length is passed on to handlers as read; it is not compared with data.Length
            // here.
            var length = BitConverter.ToUInt16(data, 2);

            Logger.Debug("Receiving L2CAP Signalling package. Opcode: {0}, Identifier: {1}", opcode, remoteIdentifier);

            // A packet that arrives while stopped is answered with a Command Reject that echoes
            // the raw opcode byte and the remote identifier.
            if (!_started)
            {
                Logger.Error("Received L2CAP Signalling package but L2CAPSignalling has not been started! Sending ");
                await _l2CapSignallingLink.SendCommandRejectResponseAsync(connectionHandle, remoteIdentifier, data[0], cancellationToken).ConfigureAwait(false);
                return;
            }

            // Command Reject packets are never offered to HandleOpcodeAsync; they take the reject
            // path instead.
            if (opcode == L2CapSignallingOpcode.CommandReject)
            {
                HandleRejectedCommand(connectionHandle, remoteIdentifier, length, data);
                return;
            }
            
            foreach (var handler in _incomingHandlers)
            {
                if (await handler.HandleOpcodeAsync(opcode, connectionHandle, remoteIdentifier, length, data, cancellationToken).ConfigureAwait(false))
                {
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace($"'{opcode}' handled");
                    }

                    return;
                }
            }
            // Reached only when no handler returned true for the opcode.
            await HandleUnsupportedOpcodeAsync(opcode, remoteIdentifier, connectionHandle, cancellationToken).ConfigureAwait(false);
        }

        private void HandleRejectedCommand(ConnectionHandle connectionHandle, byte remoteIdentifier, ushort length, byte[] data)
        {
            // The reject is tied to the last request the link sent on this connection handle, and
            // that request is passed to each handler.
            var lastRequest = _l2CapSignallingLink.GetLastSendRequest(connectionHandle);
            Logger.Warn($"L2CAP Signalling Command Rejected Received. Connection Handle: {connectionHandle}. Last request send: {lastRequest}");

            foreach (var handler in _incomingHandlers)
            {
                if (handler.HandleCommandRejected(lastRequest, connectionHandle, remoteIdentifier, length, data))
                {
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Debug($"Command Reject for {lastRequest}' handled");
                    }

                    return;
                }
            }

            // An unclaimed reject is only logged; no reply goes to the peer.
            Logger.Warn($"Command Reject for {lastRequest} not handled!");
        }

        private async Task HandleUnsupportedOpcodeAsync(L2CapSignallingOpcode opcode, byte remoteIdentifier, ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            Logger.Warn("Received unsupported L2CAP signalling command {0} (0x{1:X}). Connection Handle: {2}", opcode, (byte)opcode, connectionHandle);
            // The reply carries the peer's identifier and opcode so the peer can match it to the
            // command it sent.
            await _l2CapSignallingLink.SendCommandRejectResponseAsync(connectionHandle, remoteIdentifier, (byte)opcode, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // The flag is set before Stop runs, so repeated Dispose calls do nothing.
                _disposed = true;
                Stop();
            }
        }
    }
}
