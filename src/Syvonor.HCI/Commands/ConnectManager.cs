/*
 * Runs the LE extended create connection flow over HCI and provides the matching disconnect. The
 * flow validates the request, sends the command and waits for its Command Status, then waits for
 * the connection complete response. After that it builds and registers the connection object,
 * calls an optional caller delegate, and reads the remote version info, tearing the link down if
 * that read fails. A flow state field records which phase is running, so CancelPendingConnectAsync
 * can choose to send LE Create Connection Cancel, to cancel the pending read command registered
 * through SetReadRemoteVersionInfoWaiter, or just to set a flag that the completion-timeout
 * handler checks. The flow state, cancel flag and current handle are plain fields shared by all
 * calls, and the code supports only one connect at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LeConnect;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.HCI.Exceptions;
using Syvonor.HCI.Manager;
using Syvonor.Logging;

namespace Syvonor.HCI.Commands
{
    /// <summary>
    /// One instance carries the per-connect state between CreateConnectionAsync and the cancel and
    /// waiter entry points, so both sides must run against the same connect.
    /// </summary>
    internal class ConnectManager
    {
        /// <summary>
        /// Used for sending commands, the ConnectInProgress and ConnectUsesWhitelist flags, the
        /// optional CSS component, connection registration and disconnect events.
        /// </summary>
        private readonly IHciLayerInternals _hciLayer;
        private readonly IConnectionListUpdater _connectionList;
        private readonly IConnectionFactory _connectionFactory;
        private readonly IRemovedConnectionCache _removedConnectionCache;
        private readonly NibelungOptions _options;
        /// <summary>
        /// Pending read-remote-version commands keyed by connection handle.
        /// SetReadRemoteVersionInfoWaiter fills it, CancelPendingReadRemoteVersionInfo reads it,
        /// and CreateConnectionAsync removes the current handle's entry when it finishes.
        /// </summary>
        private readonly ConcurrentDictionary<ConnectionHandle, PendingCommand> _readRemoteVersionInfoCommands;

        /// <summary>
        /// The connect phase that CancelPendingConnectAsync switches on. It is reset to None at the
        /// start and end of every CreateConnectionAsync call.
        /// </summary>
        private ConnectFlowState _connectFlowState;
        /// <summary>
        /// Set only when a cancel arrives in the None or WaitStatus phase. The completion-timeout
        /// handler reads it to skip sending its own cancel command. It is cleared at the start and
        /// end of each connect.
        /// </summary>
        private bool _cancelRequested;

        /// <summary>
        /// Set as soon as a connection complete event reports success, so that a cancel during the
        /// version read can find that handle's pending command.
        /// </summary>
        private ConnectionHandle? _currentConnectionHandle;

        private static ILogger Logger => LogManager.GetLogger<ConnectManager>();

        /// <summary>
        /// All five dependencies are required; a null one throws ArgumentNullException before any
        /// field is used.
        /// </summary>
        public ConnectManager(IHciLayerInternals hciLayer, IConnectionListUpdater connectionList, IConnectionFactory connectionFactory, IRemovedConnectionCache removedConnectionCache, NibelungOptions options)
        {
            _hciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
            _connectionList = connectionList ?? throw new ArgumentNullException(nameof(connectionList));
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _removedConnectionCache = removedConnectionCache ?? throw new ArgumentNullException(nameof(removedConnectionCache));
            _options = options ?? throw new ArgumentNullException(nameof(options));

            _readRemoteVersionInfoCommands = new ConcurrentDictionary<ConnectionHandle, PendingCommand>();
        }

        /// <summary>
        /// Returns a failure response when the Command Status or the connection complete is
        /// unsuccessful, when the completion wait ends in a swallowed timeout, or when the version
        /// read fails. It throws for invalid parameters, an existing connection to the address, or
        /// a timeout where no cancel was requested.
        /// </summary>
        public async Task<CreateConnectionResponse> CreateConnectionAsync(CreateConnectionParameters parms, CancellationToken cancellationToken)
        {
            if (parms == null) throw new ArgumentNullException(nameof(parms));

            // Validation runs before ConnectInProgress or the flow state are touched, so a
            // rejected request leaves them as they were.
            await LeExtendedCreateConnection_ValidateAndDumpParmsAsync(parms, cancellationToken).ConfigureAwait(false);

            SetConnectFlowState(ConnectFlowState.None);
            _cancelRequested = false;

            // Note that we don't support two simultaneous connects.
            _hciLayer.ConnectUsesWhitelist = parms.UseWhiteList;
            // LeCreateConnectionCancelAsync only sends its command while this flag is true. The
            // flag stays true until the finally block clears it.
            _hciLayer.ConnectInProgress = true;

            // Together these two flags decide the CSS cleanup in finally: the device is removed
            // only if it was added and no connection completed.
            var connectionCompleted = false;
            bool addedDeviceToCssList = false;
            try
            {
                // The CSS component is optional. The added flag is set only after
                // AddCssDeviceAsync returns, so a throw from it triggers no removal, while a throw
                // from ValidateConnectionParameters does.
                if (_hciLayer.CSS != null)
                {
                    await _hciLayer.CSS.AddCssDeviceAsync(parms.IsHighPriority, cancellationToken).ConfigureAwait(false);
                    addedDeviceToCssList = true;
                    _hciLayer.CSS.ValidateConnectionParameters(parms);
                }

                var sendResult = await LeExtendedCreateConnection_SendAndWaitForStatusAsync(parms, cancellationToken).ConfigureAwait(false);

                // A non-success Command Status means no connection complete will follow, so the
                // status is returned at once.
                if (!sendResult.IsSuccess)
                {
                    return CreateConnectionResponse.CreateResultFailure(sendResult.Result);
                }

                var connectResponse = await LeExtendedCreateConnection_WaitForCompletionAsync(sendResult.PendingCommand, cancellationToken).ConfigureAwait(false);

                // A null response only comes from the completion-timeout path when a cancel was
                // already requested. It is reported as a Command Status failure with
                // UnknownConnectionIdentifier.
                if (connectResponse == null)
                {
                    // Came because of a Wait Timeout occurred.
                    // Now canceling request.
                    return CreateConnectionResponse.CreateResultFailure(new CommandStatusResponse(CommandOpcode.LeExtendedCreateConnection, HciErrorCode.UnknownConnectionIdentifier));
                }

                if (connectResponse.IsSuccess)
                {
                    // The handle is recorded before setup and the version read, so a cancel in the
                    // ReadRemoteVersionInfo phase and the finally cleanup can both find the waiter
                    // entry.
                    _currentConnectionHandle = connectResponse.ConnectionHandle;
                    // This is marked before setup, so if a later step throws, finally does not
                    // remove the CSS device. The setup's own cancel path removes it instead.
                    connectionCompleted = true;

                    var connection = await LeExtendedCreateConnection_SetupConnectionAsync(parms, connectResponse, cancellationToken).ConfigureAwait(false);

                    LeExtendedCreateConnection_InvokeUserDelegate(parms, connection);

                    // A non-null result means the version read failed and the connection was
                    // already torn down. A null result means the connect succeeded.
                    var readRemoteVersionInfoResult = await LeExtendedCreateConnection_ReadRemoteVersionInfoAsync(connectResponse, connection, cancellationToken).ConfigureAwait(false);
                    if (readRemoteVersionInfoResult != null)
                    {
                        return readRemoteVersionInfoResult;
                    }

                    Logger.Debug("LeExtendedCreateConnection() IsSuccess\r\n\tAddress            : {0}\r\n\tConnectionHandle   : {1}\r\n\tThrottleEvents     : {2}",
                        parms.PeerAddress.AddressBytesAsString(), connectResponse.ConnectionHandle, connection.ThrottleEvents);

                    return CreateConnectionResponse.CreateResultSuccess(connectResponse, connection);
                }

                // The controller reported a connection complete with a failure status; that
                // response is passed back as the failure.
                return CreateConnectionResponse.CreateResultFailure(connectResponse);
            }
            finally
            {
                // The cleanup runs on every exit, including exceptions, so the HCI layer never
                // stays marked as connecting and the next connect starts from None.
                _hciLayer.ConnectInProgress = false;
                SetConnectFlowState(ConnectFlowState.None);
                _cancelRequested = false;  // Maybe there was no waiter
                if (_currentConnectionHandle is ConnectionHandle currentHandle)
                {
                    _readRemoteVersionInfoCommands.TryRemove(currentHandle, out var dummy);
                }

                // The removal is awaited here with the caller's token. An exception from it
                // replaces whatever result or exception the try block produced.
                if (_hciLayer.CSS != null && !connectionCompleted && addedDeviceToCssList)
                {
                    await _hciLayer.CSS.RemoveCssDeviceAsync(null, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Checks run in this order: the high-priority limit first, then the argument checks and
        /// API logging, then a lookup of an existing connection to the same peer address in the
        /// connection list.
        /// </summary>
        private async Task LeExtendedCreateConnection_ValidateAndDumpParmsAsync(CreateConnectionParameters parms, CancellationToken cancellationToken)
        {
            if (parms.CreateConnectionFlags.HasFlag(CreateConnectionFlags.HighPriorityConnection) && !CanCreateHighPriorityConnection())
            {
                throw new OutOfHighPriorityConnectionsException("Can only have two simultaneous high-priority connections");
            }

            ValidateDumpConnectionArguments(parms);

            var existingConnection = await _connectionList.TryGetConnectionByAddressAsync(parms.PeerAddress, cancellationToken).ConfigureAwait(false);
            if (existingConnection != null)
            {
                // An existing connection to the peer is reported through the helper with the
                // LeExtendedCreateConnection opcode and the address in the message.
                HciExceptionHelpers.LogThrowHciCommandException(Logger, "LeExtendedCreateConnection", CommandOpcode.LeExtendedCreateConnection,
                    "LeExtendedCreateConnection: Already connected to address {0}", parms.PeerAddress.AddressBytesAsString());
            }
        }

        /// <summary>
        /// Turns every outcome into an HciErrorCode. The result's own status is returned on
        /// completion, and each caught exception maps to a fixed code. The catch-all means that no
        /// exception, cancellation included, leaves this method.
        /// </summary>
        private async Task<HciErrorCode> ReadRemoteVersionInfoOnConnectAsync(ConnectionHandle connectionHandle, TimeSpan? customTimeout, CancellationToken cancellationToken)
        {
            try
            {
                // This stays true for exactly the time the read is in flight, because finally
                // clears it on every path.
                ReadRemoteVersionInfoCallInProgress = true;
                var getResult = await _hciLayer.ReadRemoteVersionInfoInternalAsync(connectionHandle, customTimeout, cancellationToken).ConfigureAwait(false);

                if (getResult.IsSuccess && Logger.IsDebugEnabled)
                {
                    Logger.Debug("ReadRemoteVersionInfo : Version: {0}, Manufacturer-Name: {1}, Sub-Version: {2}", getResult.Version, getResult.ManufacturerName, getResult.SubVersion);
                }

                return (HciErrorCode) getResult.Status;
            }
            catch (HciTimeoutException exception)
            {
                Logger.Warn(exception, "ReadRemoteVersionInfo TIMEOUT for Connection Handle: {0} : {1}", connectionHandle, exception.Message);
                // A timeout is reported with the same code as the catch-all below, so the caller
                // treats both as a failed read.
                return HciErrorCode.ConnectionAcceptTimeoutExceeded;
            }
            catch (HciCommandStatusException exception) when (exception.Status == HciErrorCode.ConnectionFailedToBeEstablished)
            {
                Logger.Warn(exception, "ReadRemoteVersionInfo got disconnect for Connection Handle: {0} : {1}", connectionHandle, exception.Message);
                return HciErrorCode.ConnectionFailedToBeEstablished;
            }
            catch (HciCommandCanceledException)
            {
                Logger.Debug("ReadRemoteVersionInfoOnConnect HciCommandCanceledException");
                // This is the code the caller sees after CancelPendingReadRemoteVersionInfo
                // cancels the pending command.
                return HciErrorCode.OperationCancelledByHost;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error executing ReadRemoteVersionInfo: {0}", exception.StackTrace);
                return HciErrorCode.ConnectionAcceptTimeoutExceeded;
            }
            finally
            {
                ReadRemoteVersionInfoCallInProgress = false;
            }
        }

        /// <summary>
        /// Waits for the connection complete response. If the wait times out and no cancel was
        /// requested, it sends LE Create Connection Cancel and waits once more. A success that
        /// still arrives is returned; otherwise the original timeout is rethrown.
        /// </summary>
        private async Task<LeCreateConnectionResponse> LeExtendedCreateConnection_WaitForCompletionAsync(PendingCommand pendingCommand, CancellationToken cancellationToken)
        {
            // The phase is set before waiting, so a cancel arriving now sends LE Create Connection
            // Cancel instead of only setting the flag.
            SetConnectFlowState(ConnectFlowState.WaitCompleted);

            LeCreateConnectionResponse connectResponse;

            try
            {
                Logger.Debug("LeExtendedCreateConnection: Got Command Status. Now waiting for LE-Create-Connection Response");

                connectResponse = await pendingCommand.WaitForResponseAsync<LeCreateConnectionResponse>(-1, cancellationToken: cancellationToken).ConfigureAwait(false);

                Logger.Debug("LeExtendedCreateConnection: LE-Create-Connection received: {0}", connectResponse);
            }
            catch (HciTimeoutException timeoutException)
            {
                // The caller already asked to cancel while no command status had arrived yet.
                // Returning null makes CreateConnectionAsync report a failure instead of throwing.
                if (_cancelRequested)
                {
                    Logger.Warn("LeExtendedCreateConnection: Timeout. But user already called Cancel-Connect");
                    // Don't call LeCreateConnectionCancel
                    return null; // Timeout.
                }

                Logger.Warn("LeExtendedCreateConnection: Timeout. Canceling connection request");

                // Throw away the LE-Extended-Create-Connection response many get from the peer
                try
                {
                    // CancellationToken.None lets the cancel command go out even if the caller's
                    // token has fired. ConnectInProgress is still true here, so
                    // LeCreateConnectionCancelAsync really sends it.
                    await LeCreateConnectionCancelAsync(CancellationToken.None).ConfigureAwait(false);

                    // Wait for the response to the previous command we're not interested in
                    connectResponse = await pendingCommand.WaitForResponseAsync<LeCreateConnectionResponse>(-1).ConfigureAwait(false);
                    // If we canceled the command with Status, then this will return LeCreateConnectionResponse.IsSuccess. If we did not cancel,
                    // then this will either return some spurious Response for Create-Connection or it'll eat up the rest of the timeout. No matter,
                    // we already rethrowing an HciTimeoutException later on.
                    if (connectResponse != null && connectResponse.IsSuccess)
                    {
                        // The controller completed the connection before the cancel took effect.
                        // The link exists, so it is handed back and set up normally.
                        return connectResponse;
                    }

                    Logger.Debug("LeExtendedCreateConnection: LE-Extended-Create-Connection received 2: {0} (timeout-handling)", connectResponse);
                }
                catch (Exception creationCancelException)
                {
                    // A failure while cancelling is only logged, so the original timeout is still
                    // the exception the caller receives.
                    Logger.Debug(timeoutException, "Error cancelling pending LeExtendedCreateConnection: {0}", creationCancelException.Message);
                }

                // Rethrows the original timeout with its stack trace kept. The bare throw after it
                // is there for the compiler, which cannot tell that Throw never returns.
                ExceptionDispatchInfo.Capture(timeoutException).Throw();
                throw;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Exception on waiting for Command Status for LeExtendedCreateConnection : {0}", exception.Message);
                throw;
            }

            return connectResponse;
        }

        /// <summary>
        /// Builds the command payload as a header segment plus one 16-byte parameter block per
        /// initiating PHY. The 1M block is required and the 2M block is optional. It then sends the
        /// payload and returns the Command Status result.
        /// </summary>
        private async Task<SendResult<CommandStatusResponse>> LeExtendedCreateConnection_SendAndWaitForStatusAsync(LeExtendedCreateConnectionParameters parms, CancellationToken cancellationToken)
        {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            if (parms.Phy1M == null) throw new ArgumentNullException(nameof(LeExtendedCreateConnectionParameters.Phy1M));
#pragma warning restore CS8602 // Dereference of a possibly null reference.

#pragma warning disable CS8602 // Dereference of a possibly null reference.
            var segments = new List<byte[]>();
            byte ADDR_RESOLUTION_SUPPORTED = 0;
            // The peer address type byte is 1 for Random and RandomIdentity addresses and 0 for
            // all other types.
            if ((parms.PeerAddress.AddressType == AddressType.Random) || (parms.PeerAddress.AddressType == AddressType.RandomIdentity))
            {
                ADDR_RESOLUTION_SUPPORTED = 1;
            }
            // In this header the opcode takes bytes 0 to 1, the length byte 2, the filter policy
            // 3, own address type 4, peer address type 5, and the address 6 to 11, so
            // initiating_phys lands at index 12.
            segments.Insert(0, StructPack.Pack("HB BB B r6b B", CommandOpcode.LeExtendedCreateConnection,
                    0,                                 // Length - Ignored on pack 
                    (byte)parms.InitiatorFilterPolicy, // initiator_filter_policy
                    (byte)parms.OwnAddressType,        // own_address_type
                    ADDR_RESOLUTION_SUPPORTED,         // peer_address_type
                    parms.PeerAddress.ToByteArray(),   // peer_address
                    (byte)1));                         // initiating_phys - LE_1M_BIT

            // The eight 16-bit values are packed in the order the command expects for each PHY
            // block: scan interval and window, connection interval min and max, latency,
            // supervision timeout, and min and max CE length.
            segments.Insert(1, StructPack.Pack("HH HH HH HH",
                parms.Phy1M.ScanInterval,
                parms.Phy1M.ScanWindow,
                parms.Phy1M.ConnIntervalMin,
                parms.Phy1M.ConnIntervalMax,
                parms.Phy1M.ConnLatency,
                parms.Phy1M.SupervisionTimeout,
                parms.Phy1M.MinCeLength,
                parms.Phy1M.MaxCeLength));

            if (parms.Phy2M != null)
            {
                // This sets the 2M bit in the header's initiating_phys byte at index 12, so 0x01
                // becomes 0x03. The 2M block is then inserted after the 1M block, matching the bit
                // order.
                segments[0][12] |= 0x02; // LE_2M_BIT

                segments.Insert(2, StructPack.Pack("HH HH HH HH",
                    parms.Phy2M.ScanInterval,
                    parms.Phy2M.ScanWindow,
                    parms.Phy2M.ConnIntervalMin,
                    parms.Phy2M.ConnIntervalMax,
                    parms.Phy2M.ConnLatency,
                    parms.Phy2M.SupervisionTimeout,
                    parms.Phy2M.MinCeLength,
                    parms.Phy2M.MaxCeLength));
            }

            var outBytes = PackingHelpers.Combine(segments);

            // The phase becomes WaitStatus only after the payload is built, so a cancel in this
            // phase only sets _cancelRequested.
            SetConnectFlowState(ConnectFlowState.WaitStatus);

            Logger.Debug("LeExtendedCreateConnection: Waiting for Command-Status");

            var result = await _hciLayer.SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.LeExtendedCreateConnection,
                    outBytes, cancellationToken).ConfigureAwait(false);

            Logger.Debug("LeExtendedCreateConnection: Command-Status received: {0}", result);
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            return result;
        }

        /// <summary>
        /// The delegate lets callers attach handlers before any further traffic on the new
        /// connection. Its exceptions are logged and not propagated.
        /// </summary>
        private void LeExtendedCreateConnection_InvokeUserDelegate(CreateConnectionParameters parms, IConnection connection)
        {
            // Invoke the user delegate, if there is one
            if (parms.ConnectionPrepare != null)
            {
                try
                {
                    Logger.Debug("LeExtendedCreateConnection: Invoking User Connection-Prepare delegate");
                    parms.ConnectionPrepare(connection);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "LeExtendedCreateConnection: User Connection-Prepare delegate threw exception");
                }

                // This check runs only when a delegate was called. If the HCI layer was disposed
                // in the meantime, the connect is aborted with InvalidOperationException.
                if (_hciLayer.IsDisposed)
                {
                    throw new InvalidOperationException("LeExtendedCreateConnection: Connection was disposed by user callback to setup handlers");
                }
            }
        }

        /// <summary>
        /// Builds the connection object from the request and the complete event, and copies the
        /// negotiated interval, latency and supervision timeout into it. It registers the object so
        /// disconnect events for this handle can be handled right away. If cancelled, it sends
        /// Disconnect and throws TaskCanceledException.
        /// </summary>
        private async Task<IConnection> LeExtendedCreateConnection_SetupConnectionAsync(CreateConnectionParameters parms, LeCreateConnectionResponse connectResponse, CancellationToken cancellationToken)
        {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            // A non-null, valid resolvable address becomes a Random-typed Address. Otherwise the
            // given fallback, which may be null, is returned.
            Address ConvertRolvableAddressToAddress(AddressWithoutType addr, Address dflt = null)
            {
                if ((addr != null) && addr.IsValidAddress())
                {
                    return Address.FromAddress(addr, AddressType.Random);
                }
                else
                {
                    return dflt;
                }
            }
#pragma warning restore CS8602 // Dereference of a possibly null reference.

            var peerIdentityAddress = connectResponse.PeerAddress;
            IConnection conn_info = null;
            try
            {
                // The peer falls back to its identity address and the local side falls back to the
                // requested own address when the controller reported no valid resolvable address.
                var peerRpAddress = ConvertRolvableAddressToAddress(connectResponse.PeerResolvablePrivateAddress, peerIdentityAddress);
                var ownRpAddress = ConvertRolvableAddressToAddress(connectResponse.LocalResolvablePrivateAddress, parms.OwnAddress);

                // all the base connection object with the current values we have so that we can subscribe to the disconnect (and other???) event
                var connection = _connectionFactory.CreateConnection(connectResponse.ConnectionHandle, 
                    parms.OwnAddress, connectResponse.PeerAddress,
                    ownRpAddress, peerRpAddress, 
                    parms.IsHighPriority);
                connection.ThrottleEvents = parms.ThrottleEvents;

                connection.Parameters.ConnectionInterval = connectResponse.ConnInterval;
                connection.Parameters.ConnectionLatency = connectResponse.ConnLatency;
                connection.Parameters.SupervisionTimeout = connectResponse.SupervisionTimeout;
                conn_info = connection;

                // Save our new connection so we can handle a potential disconnect event right away
                await _hciLayer.InternalAddConnectionAsync(connection, cancellationToken).ConfigureAwait(false);

                return connection;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // Timeout in ms is supervision timeout (10 ms units) plus two connection
                    // intervals (1.25 ms units) plus 100. For example, 100 and 24 give 1000 + 60 +
                    // 100 = 1160. Convert.ToUInt16 rounds the double and throws OverflowException
                    // above 65535.
                    var timeoutValue = Convert.ToUInt16((conn_info.Parameters.SupervisionTimeout * (10)) + (conn_info.Parameters.ConnectionInterval * 1.25 * 2) + 100); // Per Core 4.2 6.19 - plus fudge

                    var data = StructPack.Pack("HB HB", CommandOpcode.Disconnect, 0,
                        connectResponse.ConnectionHandle, HciErrorCode.RemoteUserTerminatedConnection);

                    // CancellationToken.None lets the Disconnect go out even though the caller's
                    // token has already been cancelled.
                    await _hciLayer.SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.Disconnect, data,
                        CancellationToken.None, TimeSpan.FromMilliseconds(timeoutValue)).ConfigureAwait(false);

                    throw new TaskCanceledException("Connect procedure cancelled during connection setup");
                }
                finally
                {
                    // The returned task is not awaited, so the TaskCanceledException above
                    // propagates without waiting for the CSS removal to finish.
                    _hciLayer?.CSS?.RemoveCssDeviceAsync(cancellationToken: cancellationToken);
                }
            }
        }

        /// <summary>
        /// Sends Disconnect and waits for a disconnect event until the computed timeout or the
        /// caller's token ends the wait; both endings are reported through the timeout helper. On
        /// success it removes the connection from the list and returns the reason taken from the
        /// event.
        /// </summary>
        public async Task<DisconnectionResponse> DisconnectAsync(ConnectionHandle connectionHandle, HciErrorCode reason, 
            bool silentErrors, CancellationToken cancellationToken)
        {
            var connection = _connectionList.TryGetConnection(connectionHandle);
            if (Logger.IsDebugEnabled)
            {
                var remoteAddressStr = (connection == null) ? "<unknown>" : connection.PeerAddress.AddressBytesAsString();
                Logger.LogApiCall("Disconnect({0}, Connection Handle: {1}, reason: 0x{2:X} ('{3}'))", remoteAddressStr, connectionHandle, reason, HciErrorCodeMapper.MapErrorCodeToString(reason));
            }

            if (connection == null)
            {
                // With silentErrors, an unknown handle becomes an UnknownConnectionIdentifier
                // error response instead of an exception; the early-disconnect path relies on
                // this.
                if (silentErrors)
                {
                    return DisconnectionResponse.CreateErrorResponse((byte)HciErrorCode.UnknownConnectionIdentifier);
                }

                HciExceptionHelpers.LogThrowHciUnknownHandleException(Logger, "ValidateIsKnownConnectionHandle", "Unknown Connection Handle: {0}", connectionHandle);
            }

            var data = StructPack.Pack("HB HB", CommandOpcode.Disconnect, 0,
                connectionHandle.Value, (byte)reason);

            // This starts as the requested reason and is replaced by the controller's reason when
            // a disconnect event for this handle arrives.
            HciErrorCode actualReason = reason;

            // This is what Bluetooth Core 4.2 (6.19 Connection Supervision Timeout Considerations) says..
            var timeoutValue = Convert.ToUInt16((connection.Parameters.SupervisionTimeout * (10)) + 
                (connection.Parameters.ConnectionInterval * 1.25 * 2) + 100); // plus fudge

            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside the event callback that completes the task.
            var disconnectResponseTCS = new TaskCompletionSource<DisconnectEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The timer cancels the wait after the same timeout given to the Disconnect command.
            // The caller's token below can also cancel it; both end in OperationCanceledException.
            CancellationTokenSource disconnectionCanellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutValue));
            disconnectionCanellationTokenSource.Token.Register(() => disconnectResponseTCS.TrySetCanceled());
            cancellationToken.Register(() => disconnectResponseTCS.TrySetCanceled());

            // The handler completes the wait for any disconnect event. It only takes the reason
            // from the event when the handle matches this connection.
            async Task eventCallback(object sender, DisconnectEventArgs args, CancellationToken eventCancellationToken)
            {
                if (args.ConnectionHandle == connectionHandle)
                {
                    actualReason = args.Reason;
                }

                disconnectResponseTCS.TrySetResult(args);
                await Task.CompletedTask.ConfigureAwait(false);
            }

            try
            {
                // The handler is subscribed before sending, so an event raised right after the
                // Command Status is not missed. Finally unsubscribes it on every path.
                _hciLayer.HciEvents.OnDisconnect += eventCallback;

                var sendResult = await _hciLayer.SendHciCommandAsync<CommandStatusResponse>(
                    CommandOpcode.Disconnect, data, cancellationToken, TimeSpan.FromMilliseconds(timeoutValue)).ConfigureAwait(false);

                // A failed Command Status means no disconnect event will follow, so the status is
                // returned without waiting.
                if (!sendResult.IsSuccess)
                {
                    if (!silentErrors)
                    {
                        Logger.Error("Disconnect: Returning failed Command Status: {0}", sendResult.Status);
                    }
                    return DisconnectionResponse.CreateErrorResponse((byte)sendResult.Status);
                }

                await disconnectResponseTCS.Task.ConfigureAwait(false);

                // The connection is removed from the list only after the event arrives.
                await _connectionList.RemoveConnectionAsync(connection.ConnectionHandle, false, true, cancellationToken).ConfigureAwait(false);

                return new DisconnectionResponse((byte)HciErrorCode.Success, connectionHandle, (byte)actualReason);
            }
            catch (HciTimeoutException)
            {
                HciExceptionHelpers.LogThrowHciCommandTimeoutException(Logger, "Disconnect", CommandOpcode.Disconnect, "Timeout waiting for Disconnect event for Connection Handle {0}. Timeout {1}.", connectionHandle, _options.HciCommandResponseTimeout);
            }
            catch (OperationCanceledException)
            {
                HciExceptionHelpers.LogThrowHciCommandTimeoutException(Logger, "Disconnect", CommandOpcode.Disconnect, "Timeout waiting for Disconnect event for Connection Handle {0}. Timeout {1}.", connectionHandle, _options.HciCommandResponseTimeout);
            }
            finally
            {
                _hciLayer.HciEvents.OnDisconnect -= eventCallback;
            }

            return null; // Unreachable
        }

        /// <summary>
        /// Returns null when the version read succeeds so the caller can finish the connect. On a
        /// failed read it disconnects, unregisters and disposes the connection, and returns a
        /// failure tagged with the ReadRemoteVersionInfo phase and the mapped error code.
        /// </summary>
        private async Task<CreateConnectionResponse> LeExtendedCreateConnection_ReadRemoteVersionInfoAsync(LeCreateConnectionResponse connectResponse, IConnection connection, CancellationToken cancellationToken)
        {
            // Setting this phase lets CancelPendingConnectAsync cancel the registered read
            // command; that cancel returns here as OperationCancelledByHost and takes the failure
            // path.
            SetConnectFlowState(ConnectFlowState.ReadRemoteVersionInfo);

            var readRemoteVersionInfoBeforeEnc = false;

            try
            {
                var remoteParams = await ReadRemoteVersionInfoOnConnectAsync(connectResponse.ConnectionHandle, default, cancellationToken).ConfigureAwait(false);
                if (remoteParams == HciErrorCode.Success)
                {
                    readRemoteVersionInfoBeforeEnc = true;
                }

                if (remoteParams != HciErrorCode.Success)
                {
                    // Any error from this disconnect is swallowed, so the cleanup below still runs
                    // when the link is already gone.
                    await DisconnectEarlyDisconnectedDeviceAsync(connectResponse.ConnectionHandle, HciErrorCode.RemoteUserTerminatedConnection, cancellationToken).ConfigureAwait(false);

                    // Before we return the failure, remove the connection that was added during connection setup
                    await _connectionList.RemoveConnectionAsync(connection.ConnectionHandle, false, true, cancellationToken).ConfigureAwait(false);

                    // Handlers are cleared before disposal so no disconnect callbacks reach the
                    // discarded connection object.
                    connection.ClearOnDisconnect();
                    connection.Dispose();

                    return CreateConnectionResponse.CreateResultFailure((byte)remoteParams, ConnectFailPhase.ReadRemoteVersionInfo);
                }
            }
            catch (OperationCanceledException)
            {
                if (readRemoteVersionInfoBeforeEnc)
                {
                    try
                    {
                        // This uses the same timeout formula as the other Disconnect sends:
                        // supervision timeout ×10 plus two intervals ×1.25, plus 100 ms.
                        var timeoutValue = Convert.ToUInt16((connection.Parameters.SupervisionTimeout * (10)) + (connection.Parameters.ConnectionInterval * 1.25 * 2) + 100); // Per Core 4.2 6.19 - plus fudge

                        var data = StructPack.Pack("HB HB", CommandOpcode.Disconnect, 0,
                            connectResponse.ConnectionHandle, HciErrorCode.RemoteUserTerminatedConnection);

                        await _hciLayer.SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.Disconnect, data,
                            CancellationToken.None, TimeSpan.FromMilliseconds(timeoutValue)).ConfigureAwait(false);

                        throw new TaskCanceledException("Connect procedure cancelled during connection setup");
                    }
                    finally
                    {
                        _hciLayer?.CSS?.RemoveCssDeviceAsync(cancellationToken: cancellationToken);
                    }
                }
            }

            return null;
        }

        // Similar to DisconnectAsync but ignore certain kinds of failures
        private async Task DisconnectEarlyDisconnectedDeviceAsync(ConnectionHandle connectionHandle, 
            HciErrorCode errorCode, CancellationToken cancellationToken)
        {
            try
            {
                Logger.Debug("Sending Disconnect to already-connected device. Connection Handle: {0}", connectionHandle);

                await DisconnectAsync(connectionHandle, errorCode, silentErrors: true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Ignore all errors (probably got a "Powered-Off"
                Logger.Debug(exception, "Error disconnect from already-closed device. Connection Handle: {0}", connectionHandle);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool CanCreateHighPriorityConnection()
        {
            // At most two high-priority connections are allowed, counted from the connection list;
            // a third request fails validation.
            return (_connectionList.NumberOfHighPriorityConnections < 2);
        }

        /// <summary>
        /// The peer address check runs first, because the API log line and the validator both read
        /// the address.
        /// </summary>
        private static void ValidateDumpConnectionArguments(CreateConnectionParameters parms)
        {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            if (parms.PeerAddress == null) throw new ArgumentNullException(nameof(CreateConnectionParameters.PeerAddress));
#pragma warning restore CS8602 // Dereference of a possibly null reference.

            if (Logger.IsApiLogEnabled())
            {
                var dumpStr = parms.DumpParameters();
                // Each continuation line of the dump gets a tab, so the whole dump shows indented
                // under the call header.
                dumpStr = dumpStr.Replace(Environment.NewLine, Environment.NewLine + "\t");
                Logger.LogApiCall("LeExtendedCreateConnection(" + parms.PeerAddress.AddressBytesAsString() + "):\r\n\t" + dumpStr);
            }

            HciParameterValidator.ValidateExtendedConnectionParameters(parms);
        }

        /// <summary>
        /// Sends LE Create Connection Cancel only while a connect is marked in progress. The
        /// returned status is not inspected here.
        /// </summary>
        private async Task LeCreateConnectionCancelAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("LeCreateConnectionCancel()");

            if (_hciLayer.ConnectInProgress)
            {
                // The command carries no parameters, just the opcode and a zero length.
                var data = StructPack.Pack<ushort>("HB", CommandOpcode.LeCreateConnectionCancel.Value, 0);

                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeCreateConnectionCancel, data,
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Logger.Debug("Connect was not in progress. Skip sending LeCreateConnectionCancel");
            }
        }

        /// <summary>
        /// The action depends on the current phase: send the controller cancel while waiting for
        /// completion, cancel the pending read during the version read, and otherwise only record
        /// the request.
        /// </summary>
        public async Task CancelPendingConnectAsync(CancellationToken cancellationToken)
        {
            Logger.Debug($"CancelPendingConnect called. {nameof(ConnectFlowState)} is {_connectFlowState}");

            switch (_connectFlowState)
            {
                case ConnectFlowState.WaitCompleted:
                    await LeCreateConnectionCancelAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case ConnectFlowState.ReadRemoteVersionInfo:
                    CancelPendingReadRemoteVersionInfo();
                    break;
                // This covers None and WaitStatus. The flag only takes effect if the completion
                // wait later times out.
                default:
                    // May not get a command-status (or that params) for 200-400 msec. Don't send a 
                    // MGMT-Cancel until we get some sort of response.
                    _cancelRequested = true;
                    break;
            }
        }

        /// <summary>
        /// True only while ReadRemoteVersionInfoOnConnectAsync has its read in flight.
        /// </summary>
        public bool ReadRemoteVersionInfoCallInProgress { get; private set; }

        /// <summary>
        /// A connect moves through these phases in declaration order and returns to None when
        /// CreateConnectionAsync finishes.
        /// </summary>
        private enum ConnectFlowState
        {
            None,
            WaitStatus,
            WaitCompleted,
            ReadRemoteVersionInfo
        }

        /// <summary>
        /// All phase changes go through here, so each one is debug-logged.
        /// </summary>
        private void SetConnectFlowState(ConnectFlowState newState)
        {
            Logger.Debug($"{nameof(SetConnectFlowState)} : {newState}");
            _connectFlowState = newState;
        }

        /// <summary>
        /// A null command removes the handle's entry. Any other command replaces an earlier one for
        /// the same handle, so only the latest can be cancelled.
        /// </summary>
        public void SetReadRemoteVersionInfoWaiter(ConnectionHandle connectionHandle, PendingCommand command)
        {
            if (command == null)
            {
                _readRemoteVersionInfoCommands.TryRemove(connectionHandle, out var dummy);
                return;
            }

            _readRemoteVersionInfoCommands[connectionHandle] = command;
        }

        /// <summary>
        /// Does nothing when no handle is recorded yet or no waiter is registered for it.
        /// </summary>
        private void CancelPendingReadRemoteVersionInfo()
        {
            Logger.Debug("CancelPendingReadRemoteVersionInfo");

            if (_currentConnectionHandle.HasValue && _readRemoteVersionInfoCommands.TryGetValue(_currentConnectionHandle.Value, out var pending))
            {
                pending.CancelPending();
            }
        }
    }
}
