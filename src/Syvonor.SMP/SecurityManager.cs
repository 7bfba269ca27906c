/*
 * Runs the Security Manager Protocol (SMP) over one fixed L2CAP channel, matching each outgoing
 * command with its reply and sending each incoming packet to the connection's controller.
 * SendCommandAsync registers a waiter in _smpResponseQueue, keyed by response opcode and
 * connection handle, before it sends, then waits on it. HandleIncomingPacketAsync removes the
 * matching waiter and lets the controller's handler complete it, or completes it with an error.
 * Pairing Failed and disconnects carry no request opcode, so they take whichever waiter the
 * connection has. Start, with the SMP feature enabled, must run before any send, because the
 * channel field is assigned only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Domain;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Communication.Base.SMP;
using Syvonor.Logging;
using Syvonor.SMP.Domain;
using Syvonor.SMP.Exceptions;
using Syvonor.SMP.Exceptions.Response;

namespace Syvonor.SMP
{
    public sealed class SecurityManager : ISecurityManager, IDisposable, ISmpErrorMessageHandler
    {
        /// <summary>
        /// Fixed L2CAP channel identifier that carries SMP on LE links, used both to subscribe and
        /// to reject packets from other channels.
        /// </summary>
        private const ushort SmpChannelId = 6;

        private readonly IL2CapLayer _l2CapLayer;
        private readonly IConnectionList _connectionList;
        private readonly IHciEvents _hciEvents;
        private readonly IWaitForL2CapResponseFactory _waitForL2CapResponseFactory;
        private readonly IDataLoadBalancer _loadBalancer;
        private readonly bool _featureEnabled;
        /// <summary>
        /// Single-slot lock, so at most one holder at a time. This class never acquires it; callers
        /// get it through GetBondingLock.
        /// </summary>
        private readonly SemaphoreSlim _bondingSemaphore;

        private IL2CapChannel _l2CapChannel;
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// Error codes that have a dedicated exception type, each mapped to a delegate that throws
        /// it. Codes missing from the map fall through to the generic SmpErrorResponseException in
        /// ErrorResponseHandler.
        /// </summary>
        private readonly Dictionary<SmpErrorCode, MapAndThrowSmpException> _smpMapThrowAttExceptionMap;
        /// <summary>
        /// Pending replies, keyed by expected response opcode and connection handle. Send, receive,
        /// timeout and disconnect paths all add to it or remove from it.
        /// </summary>
        private readonly L2CapResponseQueue<SmpOpcode> _smpResponseQueue;
        /// <summary>
        /// Serves as the complete timeout for a reply and as the per-queued-packet unit in
        /// GeSmpCommandSendTimeout.
        /// </summary>
        private readonly TimeSpan _smpCommandResponseTimeout;

        /// <summary>
        /// Resolved on every access instead of being cached in a static field.
        /// </summary>
        private static ILogger Logger
        {
            get { return LogManager.GetLogger<SecurityManager>(); }
        }

        /// <summary>
        /// Raised only for a Pairing Failed packet that no pending command was waiting for; replies
        /// to pending commands reach the caller as exceptions instead.
        /// </summary>
        public event AsyncEventHandler<SmpErrorResponseException> SmpErrorReceived;

        public SecurityManager(
            IL2CapLayer l2CapLayer, IConnectionList connectionList, IHciEvents hciEvents, NibelungOptions options, 
            IWaitForL2CapResponseFactory waitForL2CapResponseFactory, IDataLoadBalancer loadBalancer)
        {
            // Checked apart from the other arguments because its members are read further down,
            // not stored.
            if (options == null)
                throw new ArgumentNullException("options");

            _l2CapLayer = l2CapLayer ?? throw new ArgumentNullException("l2CapLayer");
            _connectionList = connectionList ?? throw new ArgumentNullException("connectionList");
            _hciEvents = hciEvents ?? throw new ArgumentNullException("hciEvents");
            _waitForL2CapResponseFactory = waitForL2CapResponseFactory ?? throw new ArgumentNullException("waitForL2CapResponseFactory");
            _loadBalancer = loadBalancer ?? throw new ArgumentNullException("loadBalancer");
            // Read once here; Start consults it to decide whether to subscribe to the channel at
            // all.
            _featureEnabled = options.AreFeaturesEnabled(FeatureFlags.Smp);
            _smpCommandResponseTimeout = options.SmpCommandResponseTimeout;
            _smpMapThrowAttExceptionMap = GetStandardSmpExceptionMappers();
            _bondingSemaphore = new SemaphoreSlim(1, 1);
            _smpResponseQueue = new L2CapResponseQueue<SmpOpcode>();
            
            Logger.Debug("Instantiating {0}()", typeof(SecurityManager).Name);

            // Subscribed in the constructor, not in Start, so waiters are failed on disconnect
            // whether or not SMP was started; Dispose removes it.
            _hciEvents.OnDisconnect += OnDisconnect;
        }

        /// <summary>
        /// Repeated calls do nothing while _started is set. With the feature off, _l2CapChannel
        /// stays unassigned and the send methods have no channel to use.
        /// </summary>
        public void Start()
        {
            if (_started)
                return;
            _started = true;

            if (_featureEnabled)
            {
                _l2CapChannel = _l2CapLayer.SubscribeToChannel(SmpChannelId);
                _l2CapChannel.OnDataReceivedCallback = L2CapChannelOnDataReceived;

                Logger.Debug("Security Manager (SMP) up and running!");
            }
            else
                Logger.Debug("Security Manager (SMP) not enabled");
        }

        /// <summary>
        /// Disposes the channel but leaves the field set; a later Start subscribes a fresh channel
        /// because _started is cleared here.
        /// </summary>
        public void Stop()
        {
            if (!_started)
                return;
            _started = false;

            if (_l2CapChannel != null)
            {
                _l2CapChannel.Dispose();
                Logger.Debug("Security Manager (SMP) stopped");
            }
        }

        /// <summary>
        /// Packs the opcode ahead of the payload, so a 6-byte payload yields a 7-byte packet whose
        /// first byte is the opcode that HandleIncomingPacketAsync reads back on the peer side. The
        /// waiter is registered before sending so a fast reply already finds it in the queue. The
        /// reply type T is whatever the controller's handler signals on the waiter.
        /// </summary>
        public async Task<T> SendCommandAsync<T>(ConnectionHandle connectionHandle, SmpOpcode opcode, byte[] data, SmpOpcode responseOpcode, CancellationToken cancellationToken)
            where T : SmpResponseBase
        {
            if (data == null)
                throw new ArgumentNullException("data");
         
            var packet = StructPack.Pack("B b", opcode, data);

            // The using block disposes the waiter on every exit, including each rethrow below.
            using (WaitForL2CapResponse wfr = _waitForL2CapResponseFactory.Create(connectionHandle, responseOpcode))
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug("SMP SendCommand(Response-Opcode: {0}, Connection Handle: {1}, Data: {2})", 
                        responseOpcode, connectionHandle, data.DebugBufferToString());

                try
                {                 
                    // Nothing has been sent if registration throws, so the exception is rethrown
                    // with its original stack and nothing needs undoing.
                    AddResponseWait(responseOpcode, connectionHandle, wfr);
                }
                catch (Exception e)
                {
                    ExceptionDispatchInfo.Capture(e).Throw();
                    throw;
                }

                try
                {
                    // The waiter's send-complete event is passed so the waiter learns when the
                    // packet has left the channel.
                    await _l2CapChannel.SendAsync(connectionHandle, packet, wfr.SendCompleteIl2CapEvent, false, -1, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // A failed send gets no reply, so the waiter is removed. Otherwise it would
                    // stay queued and catch a later reply with the same opcode.
                    FindRemoveWaitResponse(responseOpcode, connectionHandle);
                    throw;
                }

                try
                {
                    // With a 30 s option and 3 packets queued for the connection, the wait timeout
                    // becomes 90 s while the complete timeout stays 30 s; with an empty queue it
                    // is 5 s.
                    TimeSpan completeTimeout = _smpCommandResponseTimeout;
                    TimeSpan waitTimeout = GeSmpCommandSendTimeout(connectionHandle, completeTimeout);
                    return await wfr.WaitAsync<T>(waitTimeout, completeTimeout, cancellationToken).ConfigureAwait(false);
                }
                catch (SmpErrorResponseException error)
                {
                    Logger.Debug(error, "SMP Response Exception waiting for command: {0} - {1} (SMP SendCommand)", responseOpcode, error.Message);
                    // Rethrows with the original stack; the bare throw after it never runs but
                    // gives this value-returning method a path that ends in a throw.
                    ExceptionDispatchInfo.Capture(error).Throw();
                    throw;
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Exception waiting for command: {0}", responseOpcode);
                    // On timeout or cancellation the incoming path never removed the waiter, so it
                    // is taken out here. Otherwise a late reply, or the next command with the same
                    // opcode, would match this dead wait.
                    if (e is L2CapWaitTimeoutException || e is OperationCanceledException)
                    {
                        Logger.Debug("SMP Timeout. Removing wfr manually");
                        WaitForL2CapResponse tt = FindRemoveWaitResponse(responseOpcode, connectionHandle);
                        Logger.Debug("FindRemoveWaitResponse: {0}", tt == null ? "failed" : "success");
                    }
                    ExceptionDispatchInfo.Capture(e).Throw();
                    throw;
                }
            }
        }

        /// <summary>
        /// Registers no waiter and passes no send event, so the method finishes once the channel
        /// send returns. Any reply is handled only as an unsolicited packet.
        /// </summary>
        public async Task SendCommandNoResponseAsync(ConnectionHandle connectionHandle, SmpOpcode opcode, byte[] data, CancellationToken cancellationToken)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            if (Logger.IsDebugEnabled)
                Logger.Debug("SendCommandNoResponse(Connection Handle: {0}, Data: {1})", connectionHandle, data.DebugBufferToString());

            var cmd = StructPack.Pack("B b", opcode, data);
            await _l2CapChannel.SendAsync(connectionHandle, cmd, (IL2CapEvent)null, false, -1, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Checks that the key is exactly 16 bytes before resolving the address against it; the
        /// result comes straight from CryptoToolbox.
        /// </summary>
        public bool TryResolveIdentity(Address address, byte[] irk)
        {
            if (address == null)
                throw new ArgumentNullException("address");
            if (irk == null)
                throw new ArgumentNullException("irk");
            if (irk.Length != 16)
                throw new ArgumentException("Must be 128 bits/16 bytes", "irk");

            return CryptoToolbox.TryResolveIdentity(address, irk);
        }

        public SemaphoreSlim GetBondingLock()
        {
            return _bondingSemaphore;
        }

        /// <summary>
        /// Scales the response timeout by the number of packets queued for the connection, with a
        /// floor of 5000 ms and a ceiling of int.MaxValue ms. With a 20 s timeout and 2 queued
        /// packets it gives 40000 ms; with 0 queued it gives 5000 ms.
        /// </summary>
        private TimeSpan GeSmpCommandSendTimeout(ConnectionHandle connectionHandle, TimeSpan completeTimeout)
        {
            int queueLength = _loadBalancer.GetQueueLength(connectionHandle);
            double extraWaitTime = completeTimeout.TotalMilliseconds * queueLength;
            if (extraWaitTime < 5000)
                extraWaitTime = 5000;
            else if (extraWaitTime > int.MaxValue)
                extraWaitTime = int.MaxValue;

            return TimeSpan.FromMilliseconds(extraWaitTime);
        }

        private void AddResponseWait(SmpOpcode responseOpcode, ConnectionHandle connectionHandle, WaitForL2CapResponse wfr)
        {
            _smpResponseQueue.AddResponseWait(responseOpcode, connectionHandle, wfr);
        }
        private WaitForL2CapResponse FindRemoveWaitResponse(SmpOpcode opcode, ConnectionHandle connectionHandle)
        {
            return _smpResponseQueue.FindRemoveWaitResponse(opcode, connectionHandle);
        }
        /// <summary>
        /// Used where the incoming event carries no request opcode to match on: Pairing Failed and
        /// disconnect.
        /// </summary>
        private WaitForL2CapResponse FindRemoveWaitResponseAny(ConnectionHandle connectionHandle)
        {
            return _smpResponseQueue.FindRemoveWaitResponseAny(connectionHandle);
        }

        private async Task L2CapChannelOnDataReceived(object sender, L2CapDataReceivedArgs args, CancellationToken cancellationToken)
        {
            // Packets from any other channel are logged and dropped, so no waiter is completed by
            // them.
            if (args.ChannelId != SmpChannelId)
                Logger.Error("SMP received a packet not meant for the SMP: {0}", args.ChannelId);
            else
                await HandleIncomingPacketAsync(args.Data.ToArray(), args.ConnectionHandle, cancellationToken).ConfigureAwait(false);
        }
        private async Task HandleIncomingPacketAsync(byte[] packet, ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            // An empty packet has no opcode byte; it is dropped, and any waiter for it is left to
            // time out.
            if (packet.Length < 1)
            {
                Logger.Error("Received invalid SMP packet. Too few bytes! (length: {0}, Connection Handle: {1})", packet.Length, connectionHandle);
                return;
            }

            var opcode = (SmpOpcode)packet[0];
            if (Logger.IsDebugEnabled)
                Logger.Debug("Incoming SMP packet: {0} ({1}) : {2}", opcode, (byte)opcode, packet.DebugBufferToString());

            // Each connection owns its SmpController, which supplies the per-opcode handlers.
            // Without one the packet is dropped and the waiter is not touched.
            SmpController controller = GetControllerForHandle(connectionHandle);
            if (controller == null)
            {
                Logger.Error("Cannot find SmpController for Connection Handle: {0}", connectionHandle);
                return;
            }

            if (opcode == SmpOpcode.PairingFailed)
            {
                // Pairing Failed must carry its reason code at index 1; a packet with only the
                // opcode is skipped.
                if (packet.Length < 2)
                {
                    Logger.Error("Invalid packet size for Pairing Failed received. Skipping!");
                    return;
                }

                var errorCode = (SmpErrorCode)packet[1];
                Logger.Warn("Error Response received from SMP. SMP Error Code = {0}", errorCode);

                // Pairing Failed does not say which request failed, so whichever waiter the
                // connection has is taken.
                WaitForL2CapResponse wfr = FindRemoveWaitResponseAny(connectionHandle);
                if (wfr == null)
                {
                    // With no pending request, the failure is reported through SmpErrorReceived,
                    // using the same exception type a waiter would get, and then through the
                    // controller's own error event.
                    Logger.Warn("Pairing failed reported, not in response to request. Flagging error. Connection Handle: {0}, Error Code: {1}", connectionHandle, errorCode);
                    if (SmpErrorReceived != null)
                        await SmpErrorReceived(this, CreateSmpErrorResponseException(errorCode, opcode, connectionHandle), cancellationToken).ConfigureAwait(false);
                    await controller.InvokeSmpErrorEventAsync(new SmpErrorEventArgs(connectionHandle, errorCode), cancellationToken).ConfigureAwait(false);
                    return;
                }

                // The error is reported against the opcode the waiter was registered with, not
                // against PairingFailed.
                SmpOpcode smpOpcode = wfr.GetOpcode<SmpOpcode>();
                // ErrorResponseHandler always throws. The wrapper catches that exception and
                // completes the waiter with it and its error code, which SendCommandAsync then
                // rethrows to its caller.
                await InvokeActionWithErrorHandlingAsync(c =>
                {
                    ErrorResponseHandler(errorCode, smpOpcode, connectionHandle);
                    return Task.CompletedTask;
                }, wfr, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Opcodes in this set may arrive unrequested, so a missing waiter is not an error
                // for them.
                bool commandFromSlave = IsCommandFromSlave(opcode);
                if (commandFromSlave)
                    Logger.Debug("Received command from slave : {0}", opcode);

                SmpController.ResponseHandler responseHandler = controller.GetResponseHandler(opcode);
                if (responseHandler != null)
                {
                    // For a reply to a pending command the waiter is removed before the handler
                    // runs, so the timeout path in SendCommandAsync no longer finds it.
                    WaitForL2CapResponse wfr = FindRemoveWaitResponse(opcode, connectionHandle);
                    if (wfr == null)
                    {
                        if (!commandFromSlave)
                        {
                            Logger.Error("Response received but was not waiting for one. Opcode: {0}, Connection Handle: {1}", opcode, connectionHandle);
                            return;
                        }
                    }
                    else if (Logger.IsDebugEnabled)
                        Logger.Debug("OK Response received from SMP. Opcode = (0x{0:X})", opcode);

                    // wfr is null for an unrequested command from the slave; the handler gets null
                    // and errors are not signalled anywhere.
                    await InvokeHandlerWithErrorHandlingAsync(responseHandler, packet, wfr, connectionHandle, cancellationToken).ConfigureAwait(false);
                }
                else
                    Logger.Warn("Unknown SMP packet received. Opcode: {0} (0x{1:X})", opcode, packet[0]);
            }
        }

        private Task OnDisconnect(object sender, DisconnectEventArgs e, CancellationToken cancellationToken)
        {
            // Only one waiter is completed with a disconnect error here; RemoveConnection then
            // clears whatever else the queue holds for the handle.
            WaitForL2CapResponse wfr = FindRemoveWaitResponseAny(e.ConnectionHandle);
            if (wfr != null)
            {
                Logger.Warn("Connection dropped while waiting for Pairing response. Connection Handle: {0}", e.ConnectionHandle);
                wfr.SignalCompleted(new SmpResponseError(
                    new SmpDisconnectException("Connection dropped while waiting for Pairing response"), SmpErrorCode.UnspecifiedReason));
            }

            _smpResponseQueue.RemoveConnection(e.ConnectionHandle);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Lists opcodes the peer may send without a matching request. PairingFailed is listed but
        /// is handled before this check in HandleIncomingPacketAsync.
        /// </summary>
        public static bool IsCommandFromSlave(SmpOpcode opcode)
        {
            switch (opcode)
            {
                case SmpOpcode.PairingConfirm:
                case SmpOpcode.PairingFailed:
                case SmpOpcode.EncryptionInformation:
                case SmpOpcode.MasterIdentification:
                case SmpOpcode.IdentityInformation:
                case SmpOpcode.IdentityAddressInformation:
                case SmpOpcode.SigningInformation:
                case SmpOpcode.SecurityRequest:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A mapped code throws its dedicated subtype, so the generic throw is reached only for
        /// codes missing from the map.
        /// </summary>
        private void ErrorResponseHandler(SmpErrorCode errorCode, SmpOpcode opcode, ConnectionHandle connectionHandle)
        {
            TryToMapAndThrowAttException(errorCode, opcode, connectionHandle);
            throw new SmpErrorResponseException(opcode, connectionHandle, errorCode);
        }

        private void TryToMapAndThrowAttException(SmpErrorCode errorCode, SmpOpcode smpOpcode, ConnectionHandle connectionHandle)
        {
            MapAndThrowSmpException mapper;
            if(_smpMapThrowAttExceptionMap.TryGetValue(errorCode, out mapper))
                mapper(smpOpcode, connectionHandle);
        }

        /// <summary>
        /// Covers the same 13 codes as CreateSmpErrorResponseException, so a code added to one
        /// should be added to the other. Every mapped type is caught as SmpErrorResponseException
        /// in InvokeActionWithErrorHandlingAsync.
        /// </summary>
        private static Dictionary<SmpErrorCode, MapAndThrowSmpException> GetStandardSmpExceptionMappers()
        {
            return new Dictionary<SmpErrorCode, MapAndThrowSmpException>
            {
                {SmpErrorCode.PasskeyEntryFailed, (o, c) => { throw new PasskeyEntryFailedException(o, c); } },
                {SmpErrorCode.OobNotAvailable, (o, c) => { throw new OobNotAvailableException(o, c); } },
                {SmpErrorCode.AuthenticationRequirements, (o, c) => { throw new AuthenticationRequirementsException(o, c); } },
                {SmpErrorCode.ConfirmValueFailed, (o, c) => { throw new ConfirmValueFailedException(o, c); } },
                {SmpErrorCode.PairingNotSupported, (o, c) => { throw new PairingNotSupportedException(o, c); } },
                {SmpErrorCode.EncryptionKeySize, (o, c) => { throw new EncryptionKeySizeException(o, c); } },
                {SmpErrorCode.CommandNotSupported , (o, c) => { throw new CommandNotSupportedException(o, c); } },
                {SmpErrorCode.UnspecifiedReason, (o, c) => { throw new UnspecifiedReasonException(o, c); } },
                {SmpErrorCode.RepeatedAttempts, (o, c) => { throw new RepeatedAttemptsException(o, c); } },
                {SmpErrorCode.InvalidParameters, (o, c) => { throw new InvalidParametersException(o, c); } },
                {SmpErrorCode.DhKeyCheckFailed, (o, c) => { throw new DHKeyCheckFailedException(o, c); } },
                {SmpErrorCode.NumericComparisonFailed, (o, c) => { throw new NumericComparisonFailedException(o, c); } },
                {SmpErrorCode.CrossTransportKeyDerivationGenerationNotAllowed, (o, c) => { throw new CrossTransportKeyDerivationGenerationException (o, c); } }
            };
        }

        /// <summary>
        /// Builds the exception without throwing it, for the unsolicited path, where it is passed
        /// to SmpErrorReceived as an event argument.
        /// </summary>
        private static SmpErrorResponseException CreateSmpErrorResponseException(SmpErrorCode errorCode, SmpOpcode o, ConnectionHandle c)
        {
            switch (errorCode)
            {
                case SmpErrorCode.PasskeyEntryFailed:
                    return new PasskeyEntryFailedException(o, c);
                case SmpErrorCode.OobNotAvailable:
                    return new OobNotAvailableException(o, c);
                case SmpErrorCode.AuthenticationRequirements:
                    return new AuthenticationRequirementsException(o, c);
                case SmpErrorCode.ConfirmValueFailed:
                    return new ConfirmValueFailedException(o, c);
                case SmpErrorCode.PairingNotSupported:
                    return new PairingNotSupportedException(o, c);
                case SmpErrorCode.EncryptionKeySize:
                    return new EncryptionKeySizeException(o, c);
                case SmpErrorCode.CommandNotSupported:
                    return new CommandNotSupportedException(o, c);
                case SmpErrorCode.UnspecifiedReason:
                    return new UnspecifiedReasonException(o, c);
                case SmpErrorCode.RepeatedAttempts:
                    return new RepeatedAttemptsException(o, c);
                case SmpErrorCode.InvalidParameters:
                    return new InvalidParametersException(o, c);
                case SmpErrorCode.DhKeyCheckFailed:
                    return new DHKeyCheckFailedException(o, c);
                case SmpErrorCode.NumericComparisonFailed:
                    return new NumericComparisonFailedException(o, c);
                case SmpErrorCode.CrossTransportKeyDerivationGenerationNotAllowed:
                    return new CrossTransportKeyDerivationGenerationException(o, c);
                default:
                    return new SmpErrorResponseException(o, c, errorCode);
            }
        }
        /// <summary>
        /// Passes this instance to the handler so it can send follow-up commands on the same
        /// connection.
        /// </summary>
        private async Task InvokeHandlerWithErrorHandlingAsync(SmpController.ResponseHandler handler, byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            await InvokeActionWithErrorHandlingAsync(async cancelToken =>
            {
                await handler(packet, wfr, connectionHandle, this, cancelToken).ConfigureAwait(false);
            }, wfr, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Never rethrows. An SMP error completes the waiter with its own error code, any other
        /// exception completes it with SmpErrorCode.Success, and with a null waiter the exception
        /// is dropped.
        /// </summary>
        private static async Task InvokeActionWithErrorHandlingAsync(Func<CancellationToken, Task> action, WaitForL2CapResponse wfr, CancellationToken cancellationToken)
        {
            try
            {
                await action(cancellationToken).ConfigureAwait(false);
            }
            catch (SmpErrorResponseException se)
            {
                wfr?.SignalCompleted(new SmpResponseError(se, se.ErrorCode));
            }
            catch (Exception e)
            {
                wfr?.SignalCompleted(new SmpResponseError(e, SmpErrorCode.Success));
            }
        }

        /// <summary>
        /// A controller of another ISmpController type yields null, so the packet is dropped as if
        /// the connection had none.
        /// </summary>
        private SmpController GetControllerForHandle(ConnectionHandle handle)
        {
            IConnection connection = _connectionList.TryGetConnection(handle);
            if (connection == null)
            {
                Logger.Error("Security Manager: Cannot find Connection for Connection Handle: {0}", handle);
                return null;
            }      

            return connection.GetController<ISmpController>() as SmpController;
        }

        /// <summary>
        /// Repeated calls do nothing. It unsubscribes from disconnect events first, then runs Stop
        /// to dispose the channel if started.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _hciEvents.OnDisconnect -= OnDisconnect;
            Stop();
        }
    }
}
