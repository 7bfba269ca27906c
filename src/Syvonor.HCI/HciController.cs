/*
 * Issues Bluetooth HCI commands for a single connection, tagging each one with the connection
 * handle taken from the connection info. Most calls are forwarded to an IHciLayer method. Some
 * commands are instead packed here into a byte buffer of the opcode, a 0 byte and the parameters,
 * then sent through the layer's generic SendHciCommandAsync after passing the overridable
 * EnsureCommandsAreAllowed hook. A successful connection update raises
 * OnConnectionParametersUpdated. The start-encryption wait subscribes to three layer events, sends
 * the command and blocks for up to ten seconds until one of those events reports a result for this
 * handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI
{
    public class HciController : BaseController, IHciController
    {
        /// <summary>
        /// Set once in the constructor. Every command and event subscription in this class goes
        /// through it.
        /// </summary>
        private readonly IHciLayer _hciLayer;
        /// <summary>
        /// Fetched from LogManager on every access rather than cached in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<HciController>();

        /// <summary>
        /// Runs as an argument to the base constructor, so both null checks throw
        /// ArgumentNullException before BaseController is built. It returns the logger only so that
        /// the check can sit inside the base(...) call.
        /// </summary>
        private static ILogger ValidateAll(IConnectionInfo connectionInfo, IHciLayer hciLayer)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException(nameof(connectionInfo));
            }

            if (hciLayer == null)
            {
                throw new ArgumentNullException(nameof(hciLayer));
            }

            return Logger;
        }

        public HciController(IConnectionInfo connectionInfo, IHciLayer hciLayer)
            : base(ValidateAll(connectionInfo, hciLayer), connectionInfo)
        {
            _hciLayer = hciLayer;
            // Reads the handle from connectionInfo, which ValidateAll has already checked for
            // null.
            ControllerLogDebug("Instantiating {0}(Connection Handle: {1})", nameof(HciController), connectionInfo.ConnectionHandle);
        }

        public virtual async Task<DisconnectionResponse> DisconnectAsync(HciErrorCode reason, bool waitForDisconnect, CancellationToken cancellationToken)
        {
            // Passes only this controller's handle, the reason and the token to the layer, and
            // returns the layer's response unchanged.
            return await _hciLayer.DisconnectAsync(ConnectionHandle, reason, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<LeConnectionUpdateResponse>
            LeConnectionUpdateAsync(ushort connIntervalMin, ushort connIntervalMax, ushort connLatency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength, CancellationToken cancellationToken)
        {
            LeConnectionUpdateResponse status =await _hciLayer.LeConnectionUpdateAsync(ConnectionHandle, connIntervalMin, connIntervalMax, connLatency, supervisionTimeout, minCeLength, maxCeLength, cancellationToken).ConfigureAwait(false);
            // The event is raised only on success. It carries the interval, latency and timeout
            // reported in the response, not the requested min/max values, and it is awaited before
            // the response is returned.
            if (status.IsSuccess)
            {
                await InvokeConnectionParmsUpdatedEventAsync(status.ConnectionInterval, status.ConnectionLatency, status.SupervisionTimeout,cancellationToken).ConfigureAwait(false);
            }
            return status;
        }

        public virtual async Task<LeSetPhyResponse> LeSetPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken)
        {
            return await _hciLayer.LeSetPhyAsync(ConnectionHandle, allPhys, txPhys, rxPhys, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<LeReadPhyResponse> LeReadPhyAsync(CancellationToken cancellationToken)
        {
            return await _hciLayer.LeReadPhyAsync(ConnectionHandle, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<CssSlotChangeResponse> SetConnectionSlotCSSAsync(ushort slotIndex, CancellationToken cancellationToken)
        {
            return await _hciLayer.SetConnectionSlotCSSAsync(ConnectionHandle, slotIndex, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<ReadTransmitPowerLevelResponse> ReadTransmitPowerLevelAsync(TransmitPowerLevelType type, CancellationToken cancellationToken)
        {
            // The base hook is empty; a subclass can reject the opcode here before anything is
            // logged or sent.
            EnsureCommandsAreAllowed(CommandOpcode.ReadTransmitPowerLevel);

            LogApiCall("ReadTransmitPowerLevelAsync({0})", type);
            // Buffer layout "HB HB" holds the opcode, a 0 byte, the connection handle and the
            // power-level type narrowed to a byte.
            byte[] data = StructPack.Pack("HB HB", CommandOpcode.ReadTransmitPowerLevel, 0, ConnectionHandle.Value, (byte) type);
            // The awaited value is a wrapper, and its Result property holds the typed response
            // that is returned.
            return (await _hciLayer.SendHciCommandAsync<ReadTransmitPowerLevelResponse>(CommandOpcode.ReadTransmitPowerLevel,data,ConnectionHandle.Value,cancellationToken).ConfigureAwait(false)).Result;
        }

        public virtual async Task<ReadRSSIResponse> ReadRSSIAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.ReadRSSI);

            LogApiCall("ReadRSSIAsync()");
            // Layout "HB H" holds the opcode, a 0 byte and the handle, with no further parameters.
            byte[] data = StructPack.Pack("HB H", CommandOpcode.ReadRSSI, 0, ConnectionHandle.Value);
            return (await _hciLayer.SendHciCommandAsync<ReadRSSIResponse>(CommandOpcode.ReadRSSI, data, ConnectionHandle.Value, cancellationToken).ConfigureAwait(false)).Result;
        }

        public virtual async Task<ReadRemoteVersionInfoResponse> ReadRemoteVersionInfoAsync(CancellationToken cancellationToken)
        {
            return await _hciLayer.ReadRemoteVersionInfoAsync(ConnectionHandle, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<LeReadRemoteUserFeaturesResponse> LeReadRemoteUsedFeaturesAsync(CancellationToken cancellationToken)
        {
            return await _hciLayer.LeReadRemoteUsedFeaturesAsync(ConnectionHandle, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<LeReadPeerResolvableAddressResponse> LeReadPeerResolvableAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken)
        {
            return await _hciLayer.LeReadPeerResolvableAddressAsync(peerIdentityAddress, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<LeReadLocalResolvableAddressResponse> LeReadLocalResolvableAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken)
        {
            return await _hciLayer.LeReadLocalResolvableAddressAsync(peerIdentityAddress, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends LE Start Encryption and returns only the command status; use
        /// LeStartEncryptionWaitForResponseAsync to learn the outcome.
        /// </summary>
        public virtual async Task<CommandStatusResponse> LeStartEncryptionAsync(Byte[] randomNumber, ushort encryptedDiversifier, byte[] ltk, CancellationToken cancellationToken)
        {
            if (randomNumber == null)
            {
                throw new ArgumentNullException(nameof(randomNumber));
            }

            // Argument checks come before the permission hook, so bad lengths throw
            // ArgumentException even when the command would be rejected.
            if (randomNumber.Length != 8)
            {
                throw new ArgumentException("Must be 8 bytes", nameof(randomNumber));
            }

            if (ltk == null)
            {
                throw new ArgumentNullException(nameof(ltk));
            }

            if (ltk.Length != 16)
            {
                throw new ArgumentException("Must be 16 bytes", nameof(ltk));
            }

            EnsureCommandsAreAllowed(CommandOpcode.LeStartEncryption);
            // The LTK is always logged as "<redacted>". The debug check also skips formatting the
            // random-number buffer when debug logging is off.
            if (Logger.IsDebugEnabled)
            {
                LogApiCall(
                    "LeStartEncryptionAsync():\r\n\tRand: {0}\r\n\tEDIV: 0x{1:X}\r\n\tLTK : {2}",
                    LoggingHelpers.DebugBufferToString(randomNumber),
                    encryptedDiversifier,
                    "<redacted>");
            }
            // Layout: opcode, 0 byte, handle, 8-byte random number, 16-bit EDIV, then the 16-byte
            // LTK. The earlier length checks keep the "8b" and "16b" fields exact.
            byte[] data = StructPack.Pack("HB H 8b H 16b", CommandOpcode.LeStartEncryption, 0, ConnectionHandle.Value, randomNumber, encryptedDiversifier, ltk);
            try
            {
                // The handle is registered with the layer before sending. It is reset on the
                // success path and in the catch, so the registration does not outlive the call
                // even when sending throws.
                _hciLayer.SetLeStartEncryptionConnectionHandle(ConnectionHandle);

                var res = (await _hciLayer.SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.LeStartEncryption, data,ConnectionHandle.Value, cancellationToken).ConfigureAwait(false)).Result;
                _hciLayer.ResetLeStartEncryptionConnectionHandle();
                return res;
            }
            catch (Exception ex)
            {
                ControllerLogError(ex, "Error {0}", ex.Message);
                _hciLayer.ResetLeStartEncryptionConnectionHandle();
                // Rethrows the original exception after logging and resetting.
                throw;
            }
        }

        public async Task<StartEncryptionResult> LeStartEncryptionWaitForResponseAsync(Byte[] randomNumber, ushort encryptedDiversifier, byte[] ltk, CancellationToken cancellationToken)
        {
            if (randomNumber == null)
            {
                throw new ArgumentNullException(nameof(randomNumber));
            }

            if (randomNumber.Length != 8)
            {
                throw new ArgumentException("Must be 8 bytes", nameof(randomNumber));
            }

            if (ltk == null)
            {
                throw new ArgumentNullException(nameof(ltk));
            }

            if (ltk.Length != 16)
            {
                throw new ArgumentException("Must be 16 bytes", nameof(ltk));
            }

            EnsureCommandsAreAllowed(CommandOpcode.LeStartEncryption);
            LogApiCall("LeStartEncryptionWaitForResponse()");
            // These defaults stay in place unless an event handler for this handle overwrites them
            // before stopEvent is set.
            var status = LeStartEncryptionStatusCode.LeStartEncryptionCommand;
            var encryptionStatus = EncryptionStatus.Failed;
            var statusCode = HciErrorCode.Reserved;
            // Set by whichever of the three handlers fires first for this handle; disposed in the
            // finally block.
            ManualResetEvent stopEvent = new ManualResetEvent(false);
            // Only OnDisconnect assigns this; the timeout path reads it.
            HciErrorCode? customErrorCode = null;

            // Local functions capture the locals above and run on the layer's event path. Events
            // for other connection handles are ignored.
            Task OnDisconnect(object sender, DisconnectEventArgs args, CancellationToken eventCancellationToken)
            {
                if (args.ConnectionHandle == ConnectionHandle)
                {
                    ControllerLogDebug("Disconnect received");
                    status = LeStartEncryptionStatusCode.DisconnectComplete;
                    encryptionStatus = EncryptionStatus.Failed;
                    customErrorCode = args.Reason;
                    stopEvent.SafeSet();
                }
                return Task.CompletedTask;
            }

            Task OnEncryptionChanged(object sender, EncryptionChangedEventArgs args, CancellationToken eventCancellationToken)
            {
                if (args.ConnectionHandle != ConnectionHandle)
                {
                    return Task.CompletedTask;
                }
                ControllerLogDebug("Encryption-Changed received");
                status = LeStartEncryptionStatusCode.EncryptionChangedEvent;
                encryptionStatus = args.EncryptionStatus;
                statusCode = args.Status;
                stopEvent.SafeSet();
                return Task.CompletedTask;
            }

            Task OnEncryptionKeyRefreshComplete(object sender, EncryptionKeyRefreshCompleteEventArgs args, CancellationToken eventCancellationToken)
            {
                if (args.ConnectionHandle != ConnectionHandle)
                {
                    return Task.CompletedTask;
                }
                ControllerLogDebug("Encryption-Key-Refresh-Complete received");
                status = LeStartEncryptionStatusCode.EncryptionKeyRefreshCompleteEvent;
                // Key Refresh Complete has no encryption status of its own, so IsSuccess is mapped
                // to Success or Failed.
                encryptionStatus = (args.IsSuccess ? EncryptionStatus.Success : EncryptionStatus.Failed);
                statusCode = args.Status;
                stopEvent.SafeSet();
                return Task.CompletedTask;
            }

            try
            {
                // Subscribing before the command is sent means an event that arrives right after
                // the command status is still seen.
                _hciLayer.HciEvents.OnDisconnect += OnDisconnect;
                _hciLayer.HciEvents.OnEncryptionChanged += OnEncryptionChanged;
                _hciLayer.HciEvents.OnEncryptionKeyRefreshComplete += OnEncryptionKeyRefreshComplete;

                ControllerLogDebug("#HCICOM# Calling LeStartEncryption");
                var response = await LeStartEncryptionAsync(randomNumber, encryptedDiversifier, ltk, cancellationToken).ConfigureAwait(false);
                ControllerLogDebug("LeStartEncryption result : {0}", response);
                ControllerLogDebug("#HCICOM# LeStartEncryption Returned");
                // A rejected command returns (Failed, LeStartEncryptionCommand, command status)
                // without waiting for events.
                if (!response.IsSuccess)
                {
                    ControllerLogError("LE Start Encryption: LE Start Encryption Command failed: {0}", response);
                    return new StartEncryptionResult(EncryptionStatus.Failed,
                        LeStartEncryptionStatusCode.LeStartEncryptionCommand, (byte) response.Status);
                }

                // Blocks the calling thread for up to _startEncryptionEventMaxWaitTime; the
                // cancellation token does not shorten this wait.
                if (!stopEvent.WaitOne(_startEncryptionEventMaxWaitTime))
                {
                    // Uses a disconnect reason if OnDisconnect recorded one, otherwise the command
                    // status cast to HciErrorCode.
                    var err = customErrorCode ?? (HciErrorCode)response.Status;
                    ControllerLogError("LE Start Encryption: Timeout waiting for Encryption-Change / Encryption-Key-Refresh-Complete events (timeout: {0})",_startEncryptionEventMaxWaitTime);
                    return new StartEncryptionResult(EncryptionStatus.Failed,
                        LeStartEncryptionStatusCode.EventTimeout, (byte)err);
                }

                // Example: an Encryption Changed event with Success and status 0 gives (Success,
                // EncryptionChangedEvent, 0). After a disconnect, statusCode is still Reserved, so
                // that value is what gets cast to a byte here.
                StartEncryptionResult result = new StartEncryptionResult(encryptionStatus, status,
                    (byte)statusCode);

                ControllerLogDebug("LeStartEncryptionWaitForResponse: {0}",result);
                return result;
            }
            finally
            {
                // The finally block unsubscribes in reverse order on every path, including
                // exceptions and early returns, and then disposes the wait handle.
                _hciLayer.HciEvents.OnEncryptionKeyRefreshComplete -= OnEncryptionKeyRefreshComplete;
                _hciLayer.HciEvents.OnEncryptionChanged -= OnEncryptionChanged;
                _hciLayer.HciEvents.OnDisconnect -= OnDisconnect;
                stopEvent.Dispose();
            }
        }

        public virtual async Task<LeReadChannelMapResponse> LeReadChannelMapAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadChannelMap);

            LogApiCall("LeReadChannelMapAsync()");
            byte[] data = StructPack.Pack("HB H", CommandOpcode.LeReadChannelMap, 0, ConnectionHandle.Value);
            return (await _hciLayer.SendHciCommandAsync<LeReadChannelMapResponse>(CommandOpcode.LeReadChannelMap, data, ConnectionHandle.Value, cancellationToken).ConfigureAwait(false)).Result;
        }

        public virtual async Task<LeSetDataLengthResponse> SetDataLengthAsync(ushort txOctets, ushort txTime, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetDataLength);

            LogApiCall("SetDataLengthAsync(txOctets: {0}, txTime: {1})", txOctets, txTime);
            // Layout "HB HHH" holds the opcode, a 0 byte, the handle, txOctets and txTime.
            byte[] data = StructPack.Pack("HB HHH", CommandOpcode.LeSetDataLength, 0, ConnectionHandle.Value, txOctets, txTime);
            return (await _hciLayer.SendHciCommandAsync<LeSetDataLengthResponse>(CommandOpcode.LeSetDataLength, data, ConnectionHandle.Value, cancellationToken).ConfigureAwait(false)).Result;
        }

        /// <summary>
        /// The vendor variant is built by the layer rather than packed here. Only the tx values are
        /// logged, though the rx values are sent too.
        /// </summary>
        public virtual async Task<LeSetDataLengthResponse> SetDataLengthVSAsync(ushort txOctets, ushort txTime, ushort rxOctets, ushort rxTime, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.VendorLeSetDataLengthCommand);

            LogApiCall("SetDataLengthVSAsync(txOctets: {0}, txTime: {1})", txOctets, txTime);
            return await _hciLayer.SetDataLengthVSAsync(ConnectionHandle, txOctets, txTime, rxOctets, rxTime, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<LeSetDataLengthResponse> SetDataLengthVSAsync(ushort txOctets, ushort rxOctets, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.VendorLeSetDataLengthCommand);
            LogApiCall("SetDataLengthVSAsync(txOctets: {0}, rxOctets: {1},)", txOctets, rxOctets);

            // Requires the layer to also implement IHciLayerEx, otherwise the cast throws
            // InvalidCastException. Both times are derived from the octet counts through the same
            // method.
            ushort txTime = ((IHciLayerEx)_hciLayer).GetMaxPacketTime(txOctets);
            ushort rxTime = ((IHciLayerEx)_hciLayer).GetMaxPacketTime(rxOctets);

            return await _hciLayer.SetDataLengthVSAsync(ConnectionHandle, txOctets, txTime, rxOctets, rxTime, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The base implementation allows every opcode. Overrides can throw to block commands, and
        /// receive all the opcodes in one array.
        /// </summary>
        protected virtual void EnsureCommandsAreAllowed(params CommandOpcode[] opcodes)
        {
        }

        /// <summary>
        /// Calls passing a single opcode resolve to this non-params overload, which wraps it in an
        /// array so that every check reaches the virtual hook.
        /// </summary>
        private void EnsureCommandsAreAllowed(CommandOpcode opcode)
        {
            EnsureCommandsAreAllowed(new[] { opcode });
        }

        /// <summary>
        /// Bounds how long LeStartEncryptionWaitForResponseAsync waits for an encryption or
        /// disconnect event.
        /// </summary>
        private readonly TimeSpan _startEncryptionEventMaxWaitTime = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Raised only from LeConnectionUpdateAsync after a successful response; cleared on
        /// Dispose.
        /// </summary>
        public event AsyncEventHandler<ConnectionUpdatedEventArgs> OnConnectionParametersUpdated;

        private async Task InvokeConnectionParmsUpdatedEventAsync(ushort interval,ushort latency, ushort supervisionTimeout,CancellationToken cancellationToken)
        {
            // Hands EventHelpers a factory for the event args instead of a built instance, and
            // awaits the helper's invocation of the subscribers.
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnConnectionParametersUpdated), OnConnectionParametersUpdated, () => new ConnectionUpdatedEventArgs(interval, latency, supervisionTimeout  ), InvokeMethodAsync.Task, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Only drops the event subscribers; the layer passed to the constructor is not disposed
        /// here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnConnectionParametersUpdated = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern: finalization is suppressed for this object after the
            // managed cleanup runs.
            GC.SuppressFinalize(this);
        }
    }
}
