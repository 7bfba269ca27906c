/*
 * Handles L2CAP signalling Connection Parameter Update Requests for LE connections and replies
 * over the signalling link with success or reject. HandleOpcodeAsync passes matching requests to
 * ConnectionParameterUpdateAsync, which starts the work on a background task and returns at once.
 * That task checks the payload length and parses four 16-bit values. It applies the AlwaysReject
 * mode, validates the values against the connection's current CE lengths, and lets the
 * connection's user handler inspect or replace them. It then issues an HCI LE Connection Update
 * with up to five attempts, and the HCI result decides whether a success, a reject or no reply is
 * sent.
 */
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.HCI;
using Syvonor.HCI.Exceptions;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace Syvonor.L2CAP.Signalling.Handlers
{
    internal class L2CapSignallingHandler : IL2CapSignallingHandler
    {
        private static ILogger Logger => LogManager.GetLogger<L2CapSignallingHandler>();

        private readonly IControllerFactory _controllerFactory;
        private readonly IHciLayer _hciLayer;
        private readonly IL2CapSignallingLink _l2CapSignallingLink;
        /// <summary>
        /// Only AlwaysReject is checked. In that mode every request that passes the length checks
        /// is rejected before the connection is looked up.
        /// </summary>
        private readonly L2CapSignallingMode _mode;
        /// <summary>
        /// This is the total number of LeConnectionUpdateAsync calls, not the number of extra
        /// retries, so SendRetryConnectionUpdateAsync makes at most five calls.
        /// </summary>
        private const int MaxConnectionUpdateRetries = 5;
        /// <summary>
        /// The pause is taken with Thread.Sleep, so the background task's thread is held for 200 ms
        /// after each failed attempt.
        /// </summary>
        private readonly TimeSpan _connectionUpdateRetryDelay = TimeSpan.FromMilliseconds(200);

        public L2CapSignallingHandler(IControllerFactory controllerFactory, IHciLayer hciLayer, IL2CapSignallingLink l2CapSignallingLink, L2CapSignallingMode mode)
        {
            _controllerFactory = controllerFactory ?? throw new ArgumentNullException(nameof(controllerFactory));
            _hciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
            _l2CapSignallingLink = l2CapSignallingLink ?? throw new ArgumentNullException(nameof(l2CapSignallingLink));
            _mode = mode;
        }

        /// <summary>
        /// The null check runs synchronously so the caller sees it. Parsing, the HCI work and the
        /// reply all run in a Task.Run task that is not awaited. The returned task is already
        /// complete, so awaiting it does not mean the request has been answered, and exceptions
        /// inside the background task do not reach the caller.
        /// </summary>
        protected Task ConnectionParameterUpdateAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, byte[] data, int index, int length, CancellationToken cancellationToken)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));

            // Handle the connection only running in its own task, so that we are able to return early for the L2CAP receive task
            Task.Run(async () => await HandleConnectionParameterUpdateRequestAsync(connectionHandle, remoteIdentifier, data, index, length, cancellationToken).ConfigureAwait(false));

            // Return early
            return Task.CompletedTask;

        }


        /// <summary>
        /// Failure paths send a reject. No reply at all is sent when the connection vanishes before
        /// the user handler runs, or when the controller answers UnknownConnectionIdentifier.
        /// </summary>
        private async Task HandleConnectionParameterUpdateRequestAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, byte[] data, int index, int length, CancellationToken cancellationToken)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));

            // Rejects when fewer than length bytes remain after index. Example: data of 10 bytes
            // with index 4 leaves 6 bytes, so a length of 8 is rejected.
            if (data.Length - index < length)
            {
                Logger.Error($"Received invalid L2CAP Signaling Connection Parameter Update Request (length mismatch) : {data.ToHexString()}. Rejecting request!");
                await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The four reads below need 8 bytes from index onward. With index 4 from
            // HandleOpcodeAsync, data must hold at least 12 bytes, so an 11-byte array is rejected
            // here instead of making BitConverter throw.
            if (data.Length < 8 + index)
            {
                Logger.Error($"Received invalid L2CAP Signaling Connection Parameter Update Request (to short) : {data.ToHexString()}. Rejecting request!");
                await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The fields are consecutive 16-bit values at offsets 0, 2, 4 and 6 from index, read
            // in the machine's byte order by BitConverter.
            var intervalMin = BitConverter.ToUInt16(data, index);
            var intervalMax = BitConverter.ToUInt16(data, index + 2);
            var latency = BitConverter.ToUInt16(data, index + 4);
            var supervisionTimeout = BitConverter.ToUInt16(data, index + 6);

            if (Logger.IsApiLogEnabled())
            {
                Logger.LogApiEvent("Received L2CAP Signalling Update Connection Request:\r\n\tConnectionHandle   : {0}\r\n\tIdentifier            : {1}\r\n\tconIntervalMin     : {2} mu\r\n\tconIntervalMax     : {3} mu\r\n\tconLatency         : {4}\r\n\tsupervisionTimeout : {5} (x10 ms units)", connectionHandle, remoteIdentifier, intervalMin, intervalMax, latency, supervisionTimeout);
            }

            if (_mode == L2CapSignallingMode.AlwaysReject)
            {
                Logger.Debug("L2CapSignalling mode set to Always-Reject. Rejecting request!");
                await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                return;
            }

            // An unknown handle is rejected before validation, because the CE lengths used below
            // come from this connection.
            var connection = _hciLayer.TryGetConnection(connectionHandle);
            if (connection is null)
            {
                Logger.Warn("L2CAP Signalling Update Connection Request for unknown Connection Handle: {0}", connectionHandle);
                await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                return;
            }

            // A null result means the values failed validation, so the request is rejected without
            // consulting the user handler.
            var eventArgs = CreateConnectionUpdateEventArgs(intervalMin, intervalMax, latency, supervisionTimeout, connection);

            if (eventArgs is null)
            {
                await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The connection is looked up again because it may have been removed meanwhile. A null
            // result from either source drops the request without any reply.
            var eventArgs2 = await InvokeUserUpdateConnectionEventAsync(connectionHandle, eventArgs, cancellationToken).ConfigureAwait(false);

            if (eventArgs2 is null)
            {
                Logger.Debug("Connection for Connection Handle {0} disconnected or connection missing. Aborting Connection Update", connectionHandle);
                return;
            }

            // The comparison only drives the log line; eventArgs2 is what gets sent in either
            // case.
            if (!eventArgs.Equals(eventArgs2))
            {
                Logger.Debug("User has overwritten L2CAP Signalling requested parameters. Modified values:\r\n\t{0}", eventArgs2);
            }

            // Cancel is read from the original args and from the returned ones. Either one can
            // cancel the update.
            if (eventArgs.Cancel || eventArgs2.Cancel)
            {
                Logger.Debug("L2CAP Signalling user handler choose to cancel Update Request. Sending Reject!");
                await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                return;
            }

            Logger.Debug("Sending LeConnectionUpdate from L2CAP Signalling");

            try
            {
                // Only HciCommandStatusException is retried inside the helper. Any other exception
                // from the HCI call lands in the catch below and produces a reject.
                var (response, exception) = await SendRetryConnectionUpdateAsync(eventArgs2, connectionHandle, cancellationToken).ConfigureAwait(false);

                if (exception != null)
                {
                    Logger.Error(exception, $"LeConnectionUpdate failed {MaxConnectionUpdateRetries} times. Aborting!");
                    await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // There are three outcomes. Success sends a success reply.
                // UnknownConnectionIdentifier sends nothing, since the device is disconnecting.
                // Any other status, or a null response, sends a reject.
                if (response != null && response.IsSuccess)
                {
                    Logger.Debug("L2CAP Signalling Update Connection HCI call succeeded");
                    await SendUpdateSuccessAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                }
                else if (response != null && response.Status == (byte)HciErrorCode.UnknownConnectionIdentifier)
                {
                    if (Logger.IsTraceEnabled)
                        Logger.Trace("L2CAP signalling: LeConnectionUpdate - Unknown Connection Identifier - Ignoring, device disconnecting");
                }
                else
                {
                    Logger.Error("L2CAP signalling: LeConnectionUpdate call failed");
                    await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in call to LeConnectionUpdate ({0})", ex.Message);
                await SendUpdateRejectAsync(connectionHandle, remoteIdentifier, cancellationToken).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// HciParameterValidator reports bad values by throwing, and that exception is logged and
        /// turned into a null return. The request carries no CE lengths, so MinCeLength and
        /// MaxCeLength come from the connection's current parameters and feed both the check and
        /// the event args.
        /// </summary>
        private static OnL2CapSignallingEventArgs CreateConnectionUpdateEventArgs(ushort intervalMin, ushort intervalMax, ushort latency, ushort supervisionTimeout, IConnection connection)
        {
            try
            {
                HciParameterValidator.ValidateExtendedConnectionPhyParameters(intervalMin, intervalMax, latency, supervisionTimeout, connection.Parameters.MinCeLength, connection.Parameters.MaxCeLength);

                return new OnL2CapSignallingEventArgs(intervalMin, intervalMax, latency, supervisionTimeout, connection.Parameters.MinCeLength, connection.Parameters.MaxCeLength);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in Connection Update parameters : {0}. Update Request will be rejected", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Passes the proposed args to the connection's user handler and returns what it hands
        /// back, which may be another object with changed values or Cancel set. Returns null if the
        /// handle no longer resolves.
        /// </summary>
        private async Task<OnL2CapSignallingEventArgs?> InvokeUserUpdateConnectionEventAsync(ConnectionHandle connectionHandle, OnL2CapSignallingEventArgs eventArgs, CancellationToken cancellationToken)
        {
            var connection = _hciLayer.TryGetConnection(connectionHandle);
            if (connection != null)
            {
                return await connection.FireOnL2CapSignallingUpdateConnectionAsync(eventArgs, cancellationToken).ConfigureAwait(false);
            }

            return await Task.FromResult<OnL2CapSignallingEventArgs?>(null).ConfigureAwait(false);
        }

        /// <summary>
        /// Only ConnectionParameterUpdateRequest is claimed, and false means this handler did not
        /// take the opcode. Parameters are read from offset 4 of data. Because the work runs on a
        /// background task, true is returned before any reply is sent.
        /// </summary>
        public async Task<bool> HandleOpcodeAsync(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data, CancellationToken cancellationToken)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));

            if (opcode == L2CapSignallingOpcode.ConnectionParameterUpdateRequest)
            {
                await ConnectionParameterUpdateAsync(connectionHandle, remoteIdentifier, data, 4, length, cancellationToken);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A Command Reject for ConnectionParameterUpdateRequest is only logged and claimed with
        /// true; length and data are not read.
        /// </summary>
        public bool HandleCommandRejected(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data)
        {
            if (opcode == L2CapSignallingOpcode.ConnectionParameterUpdateRequest)
            {
                Logger.Error($"Received Command Reject on {opcode}. Should never happen!");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Trace with five failures: retry goes from 0 to 4, and each failure stores its exception.
        /// The next pass sleeps 200 ms and clears it, and after the fifth failure ++retry reaches 5
        /// and the loop ends. The result is (response, null) on the first call that does not throw,
        /// or (null, last exception) after all attempts fail.
        /// </summary>
        private async Task<(LeConnectionUpdateResponse? response, Exception? exception)> SendRetryConnectionUpdateAsync(OnL2CapSignallingEventArgs eventArgs, ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            var hci = _controllerFactory.GetController<IHciController>(connectionHandle);
            Exception? failedException = null;
            LeConnectionUpdateResponse? result = null;

            var retry = 0;
            do
            {
                // failedException doubles as the flag that the previous attempt failed, so no
                // delay comes before the first call.
                if (failedException != null)
                {
                    Logger.Debug("Wait {0} ms before retrying", _connectionUpdateRetryDelay.TotalMilliseconds);
                    System.Threading.Thread.Sleep(_connectionUpdateRetryDelay);
                    // At this point retry counts the failed attempts, so the second call logs 1 /
                    // 5.
                    Logger.Debug("Retrying LeConnectionUpdate() {0} / {1} ...", retry, MaxConnectionUpdateRetries);
                    failedException = null;
                }

                try
                {
                    result = await hci.LeConnectionUpdateAsync(eventArgs.ConnIntervalMin, eventArgs.ConnIntervalMax, eventArgs.ConnLatency, eventArgs.SupervisionTimeout, eventArgs.MinCeLength, eventArgs.MaxCeLength, cancellationToken).ConfigureAwait(false);
                }
                catch (HciCommandStatusException ex)
                {
                    Logger.Warn(ex, "LeConnectionUpdate failed. Try {0} / {1}. Error: {2}", retry + 1, MaxConnectionUpdateRetries, ex.Message);
                    failedException = ex;
                }

                // Any call that returns normally ends the loop whatever its Status, so a
                // non-success status is not retried.
                if (failedException == null)
                    break;

            } while (++retry < MaxConnectionUpdateRetries);

            return (result, failedException);
        }

        /// <summary>
        /// Both replies echo remoteIdentifier so the peer can match the response to its request;
        /// the bool selects accept or reject.
        /// </summary>
        private async Task SendUpdateSuccessAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, CancellationToken cancellationToken)
        {
            Logger.Debug("Sending response to L2CAP Signalling : Success!");
            await _l2CapSignallingLink.SendConnectionParameterUpdateResponseAsync(connectionHandle, remoteIdentifier, true, cancellationToken).ConfigureAwait(false);
        }

        private async Task SendUpdateRejectAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, CancellationToken cancellationToken)
        {
            Logger.Debug("Sending response to L2CAP Signalling : Rejected!");
            await _l2CapSignallingLink.SendConnectionParameterUpdateResponseAsync(connectionHandle, remoteIdentifier, false, cancellationToken).ConfigureAwait(false);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
