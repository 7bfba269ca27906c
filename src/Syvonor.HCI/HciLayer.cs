using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LeScan;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.CPD;
using Syvonor.Logging;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.HCI.Commands;
using Syvonor.HCI.Domain;
using Syvonor.HCI.Exceptions;
using Syvonor.HCI.Manager;
using Syvonor.HCI.Manager.Event;
using Syvonor.NoahLink;
using Antenna = Syvonor.Domain.Antenna;

namespace Syvonor.HCI
{
    /// <summary>
    /// Implements IHciLayer
    /// </summary>
    public class HciLayer : IHciLayerInternals, IHciLayerEx
    {
        /// <summary>
        /// Most public command methods first pass EnsureCommandsAreAllowed, then pack their
        /// parameters after the opcode and send them through SendHciCommandAsync. Commands that
        /// finish with a later event register a waiter with PrepareSecondaryResponse before
        /// sending.
        /// </summary>
        private readonly ICommunicationManager _communicationManager;
        private readonly IConnectionListUpdater _connectionList;
        private readonly IEventManager _eventManager;
        private readonly Communication.Base.L2CAP.IWaitForL2CapResponseFactory _waitForL2CapResponseFactory;
        private readonly IRemovedConnectionCache _removedConnectionCache;
        private readonly NibelungOptions _options;

        private readonly WhiteListManager _whiteListManager;
        private readonly ResolveListManager _resolveListManager;
        private readonly ConnectManager _connectManager;
        private bool _disposed;

        private static ILogger Logger { get { return LogManager.GetLogger<HciLayer>(); } }

        /// <summary>
        /// Cleared whenever a scan is enabled, by either the extended or the legacy scan-enable
        /// method.
        /// </summary>
        protected ScanReportMerger ScanReportMerger { get; }

        /// <summary>
        /// Gets or sets a value indicating whether reset in progress.
        /// </summary>
        protected bool ResetInProgress { get; set; }

        /// <summary>
        /// Gets a value indicating whether scan is running.
        /// </summary>
        public bool ScanIsRunning { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether address resolution enabled.
        /// </summary>
        public bool AddressResolutionEnabled { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether connect in progress.
        /// </summary>
        public bool ConnectInProgress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not a connect is using the white list.
        /// </summary>
        public bool ConnectUsesWhitelist { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not a CSS Set Connection Slot Command is in progress.
        /// Only one can be in progress at a time.
        /// </summary>
        public bool CssSetConnectionSlotInProgress { get; set; }

        /// <summary>
        /// Responsible for communication with the module.
        /// </summary>
        protected ICommunicator Communicator { get; }

        /// <summary>
        /// Fires when a connection is removed.  Use an instance of the <see cref="AsyncEventHandlerHelper{T}"/> class to attach a handler.
        /// </summary>
        public event AsyncEventHandler<ConnectionRemovedEventArgs> OnConnectionRemoved;

        /// <summary>
        /// Fires when ResetAllConnections() is called.  Use an instance of the <see cref="AsyncEventHandlerHelper"/> class to attach a handler.
        /// </summary>
        public event AsyncEventHandler OnResetAllConnections;

        /// <summary>
        /// Gets the Communicator's IsReaderRunning property.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is reader running; otherwise, <c>false</c>.
        /// </value>
        public bool IsReaderRunning => Communicator.IsReaderRunning;

        /// <summary>
        /// Provides access to module events.
        /// </summary>
        public IHciEvents HciEvents { get; }

        /// <inheritdoc />
        public int AclDataPacketLength { get; private set; }

        /// <inheritdoc />
        public int AclTotalDataPackets { get; private set; }

        /// <summary>
        /// Gets the number of open connections.
        /// </summary>
        public int NumberOfOpenConnections => _connectionList.Count;

        /// <summary>
        /// Gets the Connection Strict Scheduling options.
        /// </summary>
        private IConnectionStrictScheduling css;
        public IConnectionStrictScheduling CSS
        {
            get => css;
            set => css = value;
        }

        /// <summary>
        /// Returns true if this instance is disposed
        /// </summary>
        public bool IsDisposed => _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="HciLayer"/> class.
        /// </summary>
        public HciLayer(IConnectionFactory connectionFactory, ICommunicator communicator, IHciEvents hciEvents, ICommunicationManager communicationManager,
                        IConnectionListUpdater connectionList, IEventManager eventManager, IAirLink airLink,
                        Communication.Base.L2CAP.IWaitForL2CapResponseFactory waitForL2CapResponseFactory, IRemovedConnectionCache removedConnectionCache, ScanReportMerger scanReportMerger, NibelungOptions options)
        {
            // connectionFactory is not stored, only passed to ConnectManager, so it is checked on
            // its own here.
            if (connectionFactory == null)
                throw new ArgumentNullException(nameof(connectionFactory));

            Communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
            HciEvents = hciEvents ?? throw new ArgumentNullException(nameof(hciEvents));
            _communicationManager = communicationManager ?? throw new ArgumentNullException(nameof(communicationManager));
            _connectionList = connectionList ?? throw new ArgumentNullException(nameof(connectionList));
            _eventManager = eventManager ?? throw new ArgumentNullException(nameof(eventManager));
            _waitForL2CapResponseFactory = waitForL2CapResponseFactory ?? throw new ArgumentNullException(nameof(waitForL2CapResponseFactory));
            _removedConnectionCache = removedConnectionCache ?? throw new ArgumentNullException(nameof(removedConnectionCache));
            this.ScanReportMerger = scanReportMerger ?? throw new ArgumentNullException(nameof(scanReportMerger));
            this._options = options ?? throw new ArgumentNullException(nameof(options));

            // The managers are built before any event subscription, so no handler can run while
            // they are still unset.
            _whiteListManager = new WhiteListManager(this);
            _resolveListManager = new ResolveListManager(this);
            _connectManager = new ConnectManager(this, _connectionList, connectionFactory, _removedConnectionCache, _options);

            _connectionList.OnConnectionRemoved += ConnectionListOnConnectionRemovedAsync;
            _connectionList.OnConnectionAdded += ConnectionListOnConnectionAdded;

            HciEvents.OnDisconnect += HCIEventsOnDisconnect;
            HciEvents.OnScanTimeout += HCIEventsOnScanTimeout;

            Logger.Debug("Instantiating {0}()", nameof(HciLayer));
            // Register the custom commands/events
            RegisterExtendedCommands();
        }

        /// <summary>
        /// Gate that lets only one SetDataLengthVSAsync run at a time.
        /// </summary>
        private readonly SemaphoreSlim _setDataLengthVSSemaphore = new SemaphoreSlim(1, 1);

        #region Public Functions


        /// <summary>
        /// Starts the reader.
        /// </summary>
        // ncrunch: no coverage start
        public virtual void StartReader()
        {
            ApiLoggingHelpers.LogApiCall(Logger, "StartReader()");
            Communicator.StartReader();
        }

        /// <summary>
        /// Stops the reader.
        /// </summary>
        /// <returns></returns>
        public virtual bool StopReader()
        {
            ApiLoggingHelpers.LogApiCall(Logger, "StopReader()");
            try
            {
                // Any exception while stopping is reported as false and never thrown.
                return Communicator.StopReader();
            }
            catch (Exception)
            {
                // Handle the exception
                return false;
            }
        }
        // ncrunch: no coverage end

        /// <summary>
        /// Gets a connection.
        /// </summary>
        public virtual IConnection GetConnection(ConnectionHandle connectionHandle)
        {
            // Throws for a handle that is not in the connection list.
            ValidateIsKnownConnectionHandle(connectionHandle);

            return _connectionList.GetConnection(connectionHandle);
        }

        /// <summary>
        /// Gets a connection.
        /// </summary>
        public virtual IConnection TryGetConnection(ConnectionHandle connectionHandle)
        {
            // An unknown handle gives null instead of an exception.
            if (!ValidateIsKnownConnectionHandle(connectionHandle, false))
                return null;

            return _connectionList.TryGetConnection(connectionHandle);
        }

        private async Task SetEventMaskAsync(CancellationToken cancellationToken)
        {
            // LEMetaEvent must be in this mask because every LE event reaches the host as a
            // subevent of it. Without it, the LE event mask set next would have no effect.
            var eventMask = EventMasks.Default
                            | EventMasks.EncryptionKeyRefreshCompleteEvent
                            | EventMasks.LEMetaEvent;
            await SetEventMaskAsync(eventMask, cancellationToken).ConfigureAwait(false);
        }

        private async Task SetLeEventMaskAsync(CancellationToken cancellationToken)
        {
            // Each bit enables one LE subevent. LEScanTimeoutEvent lets HCIEventsOnScanTimeout
            // clear ScanIsRunning when a timed scan ends. LEDataLengthChangeEvent feeds
            // HciEvents.OnLeDataLengthChange.
            var leEventMask = LeEventMasks.LEConnectionUpdateCompleteEvent
                              | LeEventMasks.LEReadRemoteUsedFeaturesCompleteEvent
                              | LeEventMasks.LELongTermKeyRequestEvent
                              | LeEventMasks.LERemoteConnectionParameterRequestEvent
                              | LeEventMasks.LEDataLengthChangeEvent
                              | LeEventMasks.LEEnhancedConnectionCompleteEvent
                              | LeEventMasks.LEPHYUpdateEvent
                              | LeEventMasks.LEExtendedAdvertisingReportEvent
                              | LeEventMasks.LEScanTimeoutEvent;

            await LeSetEventMaskAsync(leEventMask, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes the module and sets the Event Masks
        /// </summary>
        /// <returns></returns>
        public virtual async Task<bool> InitializeAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("Initialize()");
            // Command-buffer state is reset before the reader starts, so state left from an
            // earlier session is not carried into the reset below.
            Communicator.ResetFreeCommandBuffers();

            // The reader must be running before any command sent with SendHciCommandAsync, because
            // that method throws while the reader is stopped.
            StartReader();

            // Reset comes first so that every setting below applies to a freshly reset controller.
            // It also drops all tracked connections.
            await ResetAsync(cancellationToken).ConfigureAwait(false);

            await ReadLocalVersionInfoAsync(cancellationToken).ConfigureAwait(false);
            await ReadLocalSupportedFeaturesAsync(cancellationToken).ConfigureAwait(false);

            // Both event masks are set before any scan or connect can start. Events that are
            // masked out are never sent by the controller, so the handlers that depend on them
            // would never run.
            await SetEventMaskAsync(cancellationToken).ConfigureAwait(false);
            await SetLeEventMaskAsync(cancellationToken).ConfigureAwait(false);

            // Throws HciException when the controller reports a zero packet length. A failed
            // status is only logged, and initialisation continues.
            await ReadInitializeBufferSizeAsync(cancellationToken).ConfigureAwait(false);

            await LeReadLocalSupportedFeaturesAsync(cancellationToken).ConfigureAwait(false);

            var supportedCommandsBits = await ReadSupportedCommandsAsync(cancellationToken).ConfigureAwait(false);
            Communicator.SetSupportedCommands(new SupportedCommands(supportedCommandsBits));

            // Transmit power is set to TxPowerLeveldBm.Max on every initialisation, after the
            // reset.
            await SetTxPowerLevelAsync(TxPowerLeveldBm.Max, cancellationToken).ConfigureAwait(false);

            // Returns true whenever none of the steps above threw. Failed status responses from
            // those steps do not change the result.
            return true;
        }

        // ncrunch: no coverage start
        /// <summary>
        /// Start to create a connection to a BT device.
        /// </summary>
        /// <returns>A task with a CreateConnectionResponse result.</returns>
        /// <remarks>
        /// The connection results is save in ConnectionComplete, and a connection is added to the Connections list.
        /// </remarks>
        public async Task<CreateConnectionResponse> LeExtendedCreateConnectionAsync(CreateConnectionParameters parameters, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeExtendedCreateConnection);

            return await _connectManager.CreateConnectionAsync(parameters, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends an HCI Disconnect command to the module.
        /// </summary>
        /// <returns>The result of the HCI Disconnect command</returns>
        public async Task<DisconnectionResponse> DisconnectAsync(ConnectionHandle connectionHandle, HciErrorCode reason, CancellationToken cancellationToken)
        {

            EnsureCommandsAreAllowed(CommandOpcode.Disconnect);

            return await _connectManager.DisconnectAsync(connectionHandle, reason, false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancels the pending connection.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="HciCommandException"></exception>
        public async Task CancelPendingConnectAsync(CancellationToken cancellationToken)
        {
            await _connectManager.CancelPendingConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// LE Connection update command is used by the Central to change the connection parameters of an existing connection.
        /// </summary>
        /// <returns>
        /// On success, module should send HCI - Command Status along side HCI - Connection Complete events.
        /// If we fail, we should see HCI - Command Complete (without Connection Complete) in the result
        /// </returns>
        // ncrunch: no coverage start
        public virtual async Task<LeConnectionUpdateResponse> LeConnectionUpdateAsync(ConnectionHandle connectionHandle,
                                                                ushort connIntervalMin, ushort connIntervalMax,
                                                                ushort connLatency, ushort supervisionTimeout,
                                                                ushort minCeLength, ushort maxCeLength, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeConnectionUpdate);

            ValidateDumpUpdateConnectionArguments(connectionHandle, connIntervalMin, connIntervalMax, connLatency,
                                                  supervisionTimeout, minCeLength, maxCeLength);

            var cmd = StructPack.Pack("HB HHHHHHH", CommandOpcode.LeConnectionUpdate, (byte)0,
                                      connectionHandle.Value, connIntervalMin, connIntervalMax, connLatency,
                                      supervisionTimeout, minCeLength, maxCeLength);

            // The waiter for the completion event is registered before the command is sent, so a
            // completion that arrives right after the command status still finds a waiter.
            var responseWaiter = PrepareSecondaryResponse(CommandOpcode.LeConnectionUpdate, connectionHandle.Value);

            var statusResult = await SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.LeConnectionUpdate, cmd, cancellationToken).ConfigureAwait(false);

            // A failed command status means no completion event follows, so the failure is
            // returned without waiting.
            if (!statusResult.IsSuccess)
            {
                return LeConnectionUpdateResponse.CreateResultFailure(statusResult.Result);
            }

            try
            {
                return await responseWaiter.WaitForResponseAsync<LeConnectionUpdateResponse>(connectionHandle.Value).ConfigureAwait(false);
            }
            catch (HciTimeoutException e)
            {
                Logger.Warn("LeConnectionUpdateAsync: Timeout");
                // Rethrows the timeout with its original stack trace. The plain throw below is
                // never reached; it only gives the compiler an ending for this path.
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        }

        /// <summary>
        /// This command is used to set the PHY preferences for the connection specified
        /// by the Connection_Handle parameter.
        /// </summary>
        /// <returns>
        /// On success, module should send HCI - Command Status along side HCI - LE Set Phy Complete events.
        /// If we fail, we should see HCI - Command Complete (without Set Phy Complete) in the result
        /// </returns>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// </exception>
        public virtual async Task<LeSetPhyResponse> LeSetPhyAsync(ConnectionHandle connectionHandle,
                                                                             LeAllPhys allPhys,
                                                                             LeTxPhys txPhys,
                                                                             LeRxPhys rxPhys,
                                                                             CancellationToken cancellationToken,
                                                                             LePhyOptions phyOptions = LePhyOptions.NoPreferredCoding)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetPhy);

            var cmd = StructPack.Pack("HB H3BH", CommandOpcode.LeSetPhy, (byte)0, connectionHandle.Value,
                                      allPhys, txPhys, rxPhys, phyOptions);

            // Same order as LeConnectionUpdateAsync: the waiter is registered first, then the
            // command is sent.
            var responseWaiter = PrepareSecondaryResponse(CommandOpcode.LeSetPhy, connectionHandle.Value);

            var statusResult = await SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.LeSetPhy, cmd, cancellationToken).ConfigureAwait(false);

            if (!statusResult.IsSuccess)
            {
                // No completion event follows a failed status, so the failure is returned at once.
                return LeSetPhyResponse.CreateResultFailure(statusResult.Result);
            }

            try
            {
                return await responseWaiter.WaitForResponseAsync<LeSetPhyResponse>(connectionHandle.Value).ConfigureAwait(false);
            }
            catch (HciTimeoutException e)
            {
                Logger.Warn("LeSetPhyAsync: Timeout");
                // Rethrown with its original stack trace after logging; the plain throw below is
                // never reached.
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        }
        // ncrunch: no coverage end

        /// <summary>
        /// This command is used to read the current PHY for the connection specified
        /// by the Connection_Handle parameter.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// </exception>
        public virtual async Task<LeReadPhyResponse> LeReadPhyAsync(ConnectionHandle connectionHandle,
                                                                           CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadPhy);
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadPhyAsync()");

            var cmd = StructPack.Pack("HB H", CommandOpcode.LeReadPhy, (byte)0, connectionHandle.Value);

            var result = (await SendHciCommandAsync<LeReadPhyResponse>(CommandOpcode.LeReadPhy, cmd, connectionHandle.Value, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to set the privacy mode for the given peer identity address.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">
        /// </exception>
        public async Task<HciStatusResponse> LeSetPrivacyModeAsync(Address peerIdentityAddress, LePrivacyMode privacyMode, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetPrivacyMode);

            // While a scan or a connect is in progress, nothing is sent and a failure response is
            // returned instead of an exception.
            if (ScanIsRunning || ConnectInProgress)
            {
                return HciStatusResponse.CreateFailureResponse(CommandOpcode.JalvivikSetScanEnable, 0x0C);
            }

            // Only public and random device address types are accepted. Any AddressType value
            // above RandomDeviceAddress is rejected before anything is sent.
            if (peerIdentityAddress.AddressType > AddressType.RandomDeviceAddress)
            {
                throw new ArgumentException("The address type must be a PublicDeviceAddress or a RandomDeviceAddress.", "AddressType");
            }
            ApiLoggingHelpers.LogApiCall(Logger, "LeSetPrivacyModeAsync()");

            var cmd = StructPack.Pack("HB B r6b B", CommandOpcode.LeSetPrivacyMode, (byte)0,
                                      peerIdentityAddress.IsRandomAddress, peerIdentityAddress.ToByteArray(), (byte)privacyMode);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetPrivacyMode, cmd, cancellationToken)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to reply to an LE Remote Connection Parameter Request Event from the Controller. 
        /// </summary>
        public async Task<HciStatusResponse> LeRemoteConnectionParameterRequestReplyAsync(ConnectionHandle connectionHandle,
                                ushort intMin, ushort intMax, ushort latency, ushort timeout, ushort minCeLength, ushort maxCeLength, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeRemoteConnectionParamtereRequestReply);
            ApiLoggingHelpers.LogApiCall(Logger, "LeRemoteConnectionParameterRequestReplyAsync()");

            var cmd = StructPack.Pack("HB HHHHHHH", CommandOpcode.LeRemoteConnectionParamtereRequestReply, (byte)0,
                                      connectionHandle, intMin, intMax, latency, timeout, minCeLength, maxCeLength);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeRemoteConnectionParamtereRequestReply, cmd, cancellationToken)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to reply to a Link Layer informing the Link Layer Controller 
        /// that the host has rejected the remote connection parameter request. 
        /// </summary>
        public async Task<HciStatusResponse> LeRemoteConnectionParameterRequestNegativeReplyAsync(ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeRemoteConnectionParamtereRequestNegativeReply);
            ApiLoggingHelpers.LogApiCall(Logger, "LeRemoteConnectionParameterRequestReplyNegativeAsync()");

            // The negative reply always gives UnacceptableConnectionParameter as the reason;
            // callers cannot pick another.
            var cmd = StructPack.Pack("HB HB", CommandOpcode.LeRemoteConnectionParamtereRequestNegativeReply, (byte)0,
                                      connectionHandle, HciErrorCode.UnacceptableConnectionParameter);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeRemoteConnectionParamtereRequestNegativeReply, cmd, cancellationToken)).Result;
            return result;
        }

        /// <summary>
        /// Resets the module.
        /// <remarks>This is a blocking call which waits 2 seconds for response before timing out.</remarks>
        /// </summary>
        /// <returns>The result of the HCI Reset command</returns>

        public virtual async Task<HciStatusResponse> ResetAsync(CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "HCI Reset()");

            var commandResult = await SendResetCommandAsync(CommandOpcode.Reset, cancellationToken).ConfigureAwait(false);

            // The connection list is emptied here whether or not the reset succeeded. After a
            // successful reset, SendResetCommandAsync has already run ResetAllConnections, which
            // also cleared the removed-connection cache and raised OnResetAllConnections.
            // RemoveAllConnections logs errors while closing and does not rethrow them.
            await RemoveAllConnections(cancellationToken).ConfigureAwait(false);
            return commandResult;
        }

        /// <summary>
        /// This command reads the values of remote device's version information that correspond
        /// to the specified Connection_Handle
        /// </summary>
        public virtual async Task<ReadRemoteVersionInfoResponse> ReadRemoteVersionInfoAsync(ConnectionHandle connectionHandle,
                                                                            CancellationToken cancellationToken)
        {
            return await ReadRemoteVersionInfoInternalAsync(connectionHandle, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This command requests the initiation of the Link Layer feature exchange with the connected device.
        /// </summary>
        public virtual async Task<LeReadRemoteUserFeaturesResponse> LeReadRemoteUsedFeaturesAsync(
            ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadRemoteUsedFeatures);
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadRemoteUsedFeaturesAsync()");

            var cmd = StructPack.Pack("HB H", CommandOpcode.LeReadRemoteUsedFeatures, (byte)0, connectionHandle);

            // The waiter is registered before the send so that a fast completion event is not
            // missed.
            var responseWaiter = PrepareSecondaryResponse(CommandOpcode.LeReadRemoteUsedFeatures,
                                                           connectionHandle.Value);

            var statusResult = await SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.LeReadRemoteUsedFeatures, cmd, cancellationToken).ConfigureAwait(false);
            // A failed status returns an error response that carries that status and the handle,
            // without waiting for an event.
            if (!statusResult.IsSuccess)
                return LeReadRemoteUserFeaturesResponse.CreateErrorResponse((byte)statusResult.Status, connectionHandle);

            try
            {
                return await responseWaiter.WaitForResponseAsync<LeReadRemoteUserFeaturesResponse>(connectionHandle.Value).ConfigureAwait(false);
            }
            catch (HciTimeoutException e)
            {
                // Rethrows the timeout with its original stack trace; the plain throw below only
                // satisfies the compiler.
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        }

        /// <summary>
        /// This command reads the values for the maximum size of the Data Payload
        /// for transmission and the Number of HCI Data Packets authorized for the Central.
        /// </summary>
        /// <returns>The result of the HCI LE Read Buffer Size command</returns>
        public virtual async Task<LeReadBufferSizeResponse> LeReadBufferSizeAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadBufferSize);
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadBufferSizeAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.LeReadBufferSize, (byte)0);

            var result = (await SendHciCommandAsync<LeReadBufferSizeResponse>(CommandOpcode.LeReadBufferSize, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command sets the LE random device address of the controller.
        /// </summary>
        /// <returns>The result of the HCI LE Set Random Address command</returns>
        // ncrunch: no coverage start
        public virtual async Task<HciStatusResponse> LeSetRandomAddressAsync(Address randomAddress, CancellationToken cancellationToken)
        {
            if (randomAddress == null)
                throw new ArgumentNullException(nameof(randomAddress));

            EnsureCommandsAreAllowed(CommandOpcode.LeSetRandomAddress);
            ApiLoggingHelpers.LogApiCall(Logger, "LeSetRandomAddressAsync({0})", randomAddress);


            var cmd = StructPack.Pack("HB r6b", CommandOpcode.LeSetRandomAddress, (byte)0,
                                      randomAddress.ToByteArray());

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetRandomAddress, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Reads the address of the module.
        /// </summary>
        /// <returns></returns>
        public virtual async Task<ReadBDAddrResponse> ReadBluetoothControllerAddressAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.ReadBluetoothControllerAddress);

            ApiLoggingHelpers.LogApiCall(Logger, "ReadBluetoothControllerAddressAsync()");
            var cmd = StructPack.Pack("HB", CommandOpcode.ReadBluetoothControllerAddress, (byte)0);

            var result = (await SendHciCommandAsync<ReadBDAddrResponse>(CommandOpcode.ReadBluetoothControllerAddress, cmd, cancellationToken).ConfigureAwait(false)).Result;
            Logger.Debug("ReadBluetoothControllerAddress : IsSuccess: {0} : {1}", result.IsSuccess, result);
            return result;
        }

        /// <summary>
        /// Reads the local version information from the controller
        /// </summary>
        /// <returns>The result of the HCI Read Local Version Information command</returns>
        public virtual async Task<ReadLocalVersionInfoResponse> ReadLocalVersionInfoAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.ReadLocalVersionInfo);
            ApiLoggingHelpers.LogApiCall(Logger, "ReadLocalVersionInfoAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.ReadLocalVersionInfo, (byte)0);

            var result = (await SendHciCommandAsync<ReadLocalVersionInfoResponse>(CommandOpcode.ReadLocalVersionInfo, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command reads the LE features supported by the local controller.
        /// </summary>
        /// <returns>The result of the HCI LE Read Local Supported Features</returns>
        public virtual async Task<LeReadLocalSupportedFeaturesResponse> LeReadLocalSupportedFeaturesAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadLocalSupportedFeatures);
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadLocalSupportedFeaturesAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.LeReadLocalSupportedFeatures, (byte)0);

            var result = (await SendHciCommandAsync<LeReadLocalSupportedFeaturesResponse>(CommandOpcode.LeReadLocalSupportedFeatures, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command reads the features supported by the local controller.
        /// </summary>
        public virtual async Task<ReadLocalSupportedFeaturesResponse> ReadLocalSupportedFeaturesAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.ReadLocalSupportedFeatures);
            ApiLoggingHelpers.LogApiCall(Logger, "ReadLocalSupportedFeaturesAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.ReadLocalSupportedFeatures, (byte)0);

            var result =
                (await SendHciCommandAsync<ReadLocalSupportedFeaturesResponse>(CommandOpcode.ReadLocalSupportedFeatures, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command returns which states and state combinations the Link Layer supports.
        /// </summary>
        public async Task<LeReadSupportedStatesResponse> LeReadSupportedStatesAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadSupportedStates);
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadSupportedStatesAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.LeReadSupportedStates, (byte)0);

            var result =
                (await SendHciCommandAsync<LeReadSupportedStatesResponse>(CommandOpcode.LeReadSupportedStates, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command provides the list of the HCI commands supported for the controller in the system.
        /// </summary>
        /// <returns>The result of the HCI Read Supported Commands</returns>
        /// <remarks>
        /// No single t_master or slave device shall implement all possible commands. Between them,
        /// they shall implement all commands applicable to their supported functionality.
        /// </remarks>
        public virtual async Task<ReadLocalSupportedCommandsResponse> ReadLocalSupportedCommandsAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.ReadLocalSupportedCommands);
            ApiLoggingHelpers.LogApiCall(Logger, "ReadLocalSupportedCommands()");

            var cmd = StructPack.Pack("HB", CommandOpcode.ReadLocalSupportedCommands, (byte)0);

            var result =
                (await
                 SendHciCommandAsync<ReadLocalSupportedCommandsResponse>(CommandOpcode.ReadLocalSupportedCommands, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// The command allows the Host to specify a channel classification based on its "local" information. This
        /// classification persists until overwritten with a subsequent
        /// LE_Set_Host_Channel_Classification command or until the Controller is reset using the RESET command. If this
        /// command is used, it should be sent before initiation or during initiation. Note: No channel classification for
        /// advertising.
        /// </summary>
        /// <param name="channelMap">channel map as defined in Bluetooth Core Specification</param>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> LeSetHostChannelClassificationAsync(byte[] channelMap, CancellationToken cancellationToken)
        {
            if (channelMap == null)
                throw new ArgumentNullException(nameof(channelMap));

            // The channel map must be exactly 5 bytes; any other length is rejected before the
            // opcode check.
            if (channelMap.Length != 5)
                throw new ArgumentException("Must be exactly 5 bytes long", nameof(channelMap));

            EnsureCommandsAreAllowed(CommandOpcode.LeSetHostChannelClassification);

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                // BitConverter.ToUInt64 needs 8 bytes, so the 5-byte map is padded with 3 zero
                // bytes for the log text only. For example, on a little-endian host, FF FF FF FF
                // 1F becomes 0x0000001FFFFFFFFF.
                var val = channelMap.Concat(new byte[3]).ToArray();
                var queryString = AfhFormattingTools.ChannelMapToString(AfhConsts.ChannelCount, BitConverter.ToUInt64(val, 0));
                ApiLoggingHelpers.LogApiCall(Logger, "LeSetHostChannelClassificationAsync({0}) : {1}", channelMap.DebugBufferToString(), queryString);
            }

            // the packed data
            var data = new byte[8];
            // The packet is built by hand rather than with StructPack. Index 2 stays zero from the
            // array allocation, and the five map bytes fill indices 3 to 7 in the order the caller
            // gave them.
            data[0] = 0x14;
            data[1] = 0x20;
            // bytes are returned in LSB order
            data[3] = channelMap[0];
            data[4] = channelMap[1];
            data[5] = channelMap[2];
            data[6] = channelMap[3];
            data[7] = channelMap[4];

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetHostChannelClassification, data, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to control which events are generated by the HCI for the Host
        /// </summary>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> SetEventMaskAsync(EventMasks eventMask, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.SetEventMask);
            ApiLoggingHelpers.LogApiCall(Logger, "SetEventMaskAsync({0})", eventMask);


            // ReSharper disable once RedundantCast
            var cmd = StructPack.Pack("HB L", CommandOpcode.SetEventMask, (byte)0, (ulong)eventMask);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.SetEventMask, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to control which LE events (see Section 6.9.2 Events Description) are generated by the
        /// HCI for the Host. If the Host masks out an event, it will not appear in the Events Available counter (Section
        /// 6.9.3 Descriptions) even though the event success or failure is visible to the Host. Events that are masked away
        /// are never sent by the Controller to the Host.Note: LE_Set_Event_Mask must be sent to the Controller before
        /// Central initiates any action because otherwise a set of events that the Host expects may not be generated.
        /// </summary>
        /// <param name="leEventMask"></param>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> LeSetEventMaskAsync(LeEventMasks leEventMask, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetEventMask);
            ApiLoggingHelpers.LogApiCall(Logger, "LeSetEventMaskAsync({0})", leEventMask);

            var cmd = StructPack.Pack("HB L", CommandOpcode.LeSetEventMask, (byte)0, (ulong)leEventMask);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetEventMask, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to start a test where the Transmitter tests are run on one of 40 RF channels.
        /// </summary>
        /// <param name="txChannel">the first byte will be the  Tx_Channel, range 0x00 - 0x27 (2402 MHz to 2480 MHz)</param>
        /// <param name="lengthOfTestData">The second byte will be the Length_Of_Test_Data, in octets</param>
        /// <param name="packetPayload">enumeration describes the packet payload type to be used in reception.</param>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> LeTransmitterTestAsync(byte txChannel, byte lengthOfTestData, PacketPayload packetPayload, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeTransmitterTest);
            ApiLoggingHelpers.LogApiCall(Logger, "LeTransmitterTestAsync({0}, {1}, {2})", txChannel, lengthOfTestData, packetPayload);

            var cmd = StructPack.Pack("HB BBB", CommandOpcode.LeTransmitterTest, (byte)0, txChannel, lengthOfTestData, (byte)packetPayload);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeTransmitterTest, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to start a test where the Receiver tests are run on one of 40 RF channels.
        /// </summary>
        /// <param name="rxChannel">The second byte will be the Rx_Channel, range 0x00 - 0x27 (2402 MHz to 2480 MHz)</param>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> LeReceiverTestAsync(byte rxChannel, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReceiverTest);

            ApiLoggingHelpers.LogApiCall(Logger, "LeReceiverTestAsync({0})", rxChannel);
            var cmd = StructPack.Pack("HB B", CommandOpcode.LeReceiverTest, (byte)0, rxChannel);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeReceiverTest, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// A command to set our new WhiteList instead of clearing and then re-adding everything.
        /// Does not need to be called after Reset.
        /// </summary>
        /// <param name="addresses">The addresses to whitelist automatically connect to.</param>
        /// <returns>Success or failure</returns>
        public virtual async Task<BleStatusResponse> SetWhiteListAsync(IEnumerable<Address> addresses, CancellationToken cancellationToken)
        {
            // Both opcodes are checked up front, so with ConnectUsesWhitelist set the call fails
            // before touching the list while a connect is in progress.
            EnsureCommandsAreAllowed(CommandOpcode.LeClearWhiteList, CommandOpcode.LeAddDeviceToWhiteList);

            var result = await _whiteListManager.SetWhiteListAsync(addresses, cancellationToken).ConfigureAwait(false);
            return result;
        }
        /// <summary>
        /// Clears the white-list
        /// </summary>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> LeClearWhiteListAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeClearWhiteList);

            var result = await _whiteListManager.ClearWhiteListAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Adds a device to the whitelist
        /// </summary>
        /// <param name="address">The address of the device to add to the white list</param>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> LeAddDeviceToWhiteListAsync(Address address, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeAddDeviceToWhiteList);

            var result = await _whiteListManager.AddDeviceToWhiteListAsync(address, cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Removes a device from the whitelist.
        /// </summary>
        /// <param name="address">The address of the device to remove from the white list</param>
        /// <returns></returns>
        public virtual async Task<HciStatusResponse> LeRemoveDeviceFromWhiteListAsync(Address address, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeRemoveDeviceFromWhiteList);

            var result = await _whiteListManager.RemoveDeviceFromWhiteListAsync(address, cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Reads the size of the whitelist
        /// </summary>
        public virtual async Task<LeReadWhiteListSizeResponse> LeReadWhiteListSizeAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadWhiteListSize);

            var result = await _whiteListManager.ReadWhiteListSizeAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// This command is used to set the scan parameters to one physical layer.
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<HciStatusResponse> LeSetExtendedScanParametersAsync(LeExtendedScanParameters parms, CancellationToken cancellationToken)
        {
            // Only the 1M PHY entry is read, so a null Phy1M is rejected before the opcode check
            // and the validator run.
            if (parms.Phy1M == null)
                throw new ArgumentNullException(nameof(parms.Phy1M));

            EnsureCommandsAreAllowed(CommandOpcode.LeSetExtendedScanParameters);

            HciParameterValidator.ValidateExtendedScanParameters(parms);

            // Merging of scan reports with their scan responses is switched on only for an active
            // 1M scan (only it gets scan responses) with MergeDuplicateScanResultEvents enabled.
            // Every other call switches it off, so each call replaces the previous choice.
            _eventManager.EnableScanMerging(parms.Phy1M != null &&
                                            parms.Phy1M.ScanType == LeExtendedScanTypes.Active &&
                                            _options.AreFeaturesEnabled(FeatureFlags.MergeDuplicateScanResultEvents));

            // This command configures a single scanning PHY, Le1M, taken from Phy1M.
            var cmd = StructPack.Pack("HB BBB BHH", CommandOpcode.LeSetExtendedScanParameters, (byte)0,
                                      parms.OwnAddressType,
                                      parms.ScanningFilterPolicy,
                                      LeScanningPhy.Le1M,
                                      parms.Phy1M.ScanType,
                                      parms.Phy1M.ScanInterval,
                                      parms.Phy1M.ScanWindow);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetExtendedScanParameters, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }
        // ncrunch: no coverage end

        /// <summary>
        /// This command is used to enable BL6LP module to scan on advertisement from the master.
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<HciStatusResponse> LeSetExtendedScanEnableAsync(bool enable, LeExtendedFilterDuplicates filterDuplicates, ushort duration, ushort period, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetExtendedScanEnable);

            ApiLoggingHelpers.LogApiCall(Logger, "LeSetExtendedScanEnableAsync(enable: {0}, duplicateFiltering: {1})", enable, filterDuplicates);
            var oldScanValue = ScanIsRunning;
            try
            {
                if (enable)
                {
                    // Reports merged during an earlier scan are cleared before a new scan starts
                    // so they do not mix with new results. Disabling a scan leaves them in place.
                    ScanReportMerger.Clear();
                }
                var cmd = StructPack.Pack("HB BB HH", CommandOpcode.LeSetExtendedScanEnable, (byte)0,
                                          (byte)(enable ? 0x01 : 0x00),
                                          filterDuplicates, duration, period);

                var queryString = enable.ToString();
                var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetExtendedScanEnable, cmd, cancellationToken, extraInfo: queryString).ConfigureAwait(false));
                // ScanIsRunning changes only after the command has returned without throwing.
                ScanIsRunning = enable;
                return result.Result;
            }
            catch (Exception e)
            {
                // On any exception the flag is put back to the value it had before the call, and
                // the exception is rethrown with its original stack trace.
                ScanIsRunning = oldScanValue;
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        }
        // ncrunch: no coverage end

        private Task HCIEventsOnScanTimeout(object sender, ScanTimeoutEventArgs scanTimeoutEventArgs, CancellationToken cancellationToken)
        {
            // Always set flag
            ScanIsRunning = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// This command is used to manage the default  scanning procedures of the LE Controller.
        /// </summary>
        /// <param name="enable">true to enable scanning, false to disable it</param>
        /// <returns>The result of the scan enable command</returns>
        // ncrunch: no coverage start
        public virtual async Task<HciStatusResponse> SetLegacyScanEnableAsync(bool enable, bool duplicateBleFiltering, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetExtendedScanEnable, CommandOpcode.JalvivikSetScanEnable);

            ApiLoggingHelpers.LogApiCall(Logger, "JALVIVIK SetLegacyScanEnable(enable: {0}, duplicateFiltering: {1})", enable, duplicateBleFiltering);

            // The enable and duplicate-filter flags are packed as one byte each, either 1 or 0.
            var cmd = StructPack.Pack("HBBB", CommandOpcode.JalvivikSetScanEnable, 2,
                                      enable ? (byte)1 : (byte)0,
                                      duplicateBleFiltering ? (byte)1 : (byte)0);

            var oldScanValue = ScanIsRunning;
            try
            {
                // Unlike LeSetExtendedScanEnableAsync, this method sets the flag before the
                // command is sent.
                if (enable)
                {
                    ScanReportMerger.Clear();
                    ScanIsRunning = true;
                }
                else
                {
                    ScanIsRunning = false;
                }

                var queryString = enable.ToString();
                // Sent through the Communicator directly with handle -1, so the reader-running
                // check in SendHciCommandAsync does not apply here.
                var result = (await Communicator.SendCommandAsync<HciStatusResponse>(CommandOpcode.JalvivikSetScanEnable, cmd, -1, cancellationToken, extraInfo: queryString).ConfigureAwait(false));
                return result.Result;
            }
            catch (HciTimeoutException)
            {
                // On a timeout, a failure response is returned instead of an exception, and
                // ScanIsRunning keeps the value set above.
                Logger.Warn("Timeout exception in SetLegacyScanEnable");
                return HciStatusResponse.CreateFailureResponse(CommandOpcode.JalvivikSetScanEnable, 0x10);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in SetLegacyScanEnable : {0}", ex.Message);
                // Any other exception restores the flag to its value from before the call and is
                // rethrown with its original stack trace.
                ScanIsRunning = oldScanValue;
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        /// <summary>
        /// This command is used to read the values for the maximum payload length and maximum packet transmission time
        /// of Data Physical Channel PDUs that the Controller supports for transmission and reception 
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<LeReadDefaultDataLengthResponse> LeReadDefaultDataLengthAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadDefaultDataLength);
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadDefaultDataLengthAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.LeReadDefaultDataLength, (byte)0);

            var result = (await SendHciCommandAsync<LeReadDefaultDataLengthResponse>(CommandOpcode.LeReadDefaultDataLength, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to specify the suggested maximum transmission packet size and maximum packet transmission time that the Controller
        /// should use for new connections. 
        /// </summary>
        public virtual async Task<HciStatusResponse> LeWriteDefaultDataLengthAsync(ushort suggestedMaxTxOctets, ushort suggestedMaxTxTime, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeWriteDefaultDataLength);
            ApiLoggingHelpers.LogApiCall(Logger, "LeWriteDefaultDataLengthAsync({0}, {1})", suggestedMaxTxOctets, suggestedMaxTxTime);

            var cmd = StructPack.Pack("HB HH", CommandOpcode.LeWriteDefaultDataLength, (byte)0,
                                      suggestedMaxTxOctets, suggestedMaxTxTime);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeWriteDefaultDataLength, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }
        // ncrunch: no coverage end

        /// <summary>
        /// This command is used to read the total number of resolving list entries that can be stored in the Controller. 
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<LeReadResolvingListSizeResponse> LeReadResolvingListSizeAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadResolvingListSize);
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadResolvingListSizeAsync()");

            // The size is read through the resolve-list manager.
            return await _resolveListManager.ReadResolvingListSizeAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This command is used to remove all devices from the resolving list.
        /// </summary>
        public virtual async Task<HciStatusResponse> LeClearResolvingListAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeClearResolvingList);

            return await _resolveListManager.ClearResolvingListAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This command is used to enable resolution of privacy-enabled addresses in the Controller.
        /// </summary>
        public virtual async Task<HciStatusResponse> LeSetAddressResolutionEnableAsync(bool enable, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetAddressResolutionEnable);

            var response = await _resolveListManager.SetAddressResolutionEnableAsync(enable, cancellationToken).ConfigureAwait(false);
            // AddressResolutionEnabled changes only when the controller accepts the command. A
            // failed command leaves the last known value.
            if (response.IsSuccess)
                AddressResolutionEnabled = enable;

            return response;
        }

        /// <summary>
        /// This command is used to add connection information for one device to the resolving list used to generate and resolve private addresses. 
        /// </summary>
        public virtual async Task<HciStatusResponse> LeAddDeviceToResolvingListAsync(Address peerIdentityAddress, byte[] peerIrk, byte[] localIrk, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeAddDeviceToResolvingList);

            return await _resolveListManager.AddDeviceToResolvingListAsync(peerIdentityAddress, peerIrk, localIrk, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This command is used to remove one device from the resolving list used to generate and resolve private addresses. 
        /// </summary>
        public virtual async Task<HciStatusResponse> LeRemoveDeviceFromResolvingListAsync(Address peerIdentityAddress, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeRemoveDeviceFromResolvingList);

            return await _resolveListManager.RemoveDeviceFromResolvingListAsync(peerIdentityAddress, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This command is used to get the current peer resolvable address. 
        /// </summary>
        public virtual async Task<LeReadPeerResolvableAddressResponse> LeReadPeerResolvableAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadPeerResolvableAddress);

            ApiLoggingHelpers.LogApiCall(Logger, "LeReadPeerResolvableAddressAsync({0})", peerIdentityAddress);
            // The peer address type is sent as one byte ahead of the 6 address bytes.
            var cmd = StructPack.Pack("HB Br6b", CommandOpcode.LeReadPeerResolvableAddress, (byte)0, (byte)peerIdentityAddress.AddressType,
                                      peerIdentityAddress.ToByteArray());

            var result = (await SendHciCommandAsync<LeReadPeerResolvableAddressResponse>(CommandOpcode.LeReadPeerResolvableAddress, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to get the current local resolvable address. 
        /// </summary>
        public virtual async Task<LeReadLocalResolvableAddressResponse> LeReadLocalResolvableAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeReadLocalResolvableAddress);

            ApiLoggingHelpers.LogApiCall(Logger, "LeReadLocalResolvableAddressAsync({0})", peerIdentityAddress);
            // Same layout as LeReadPeerResolvableAddressAsync: a type byte, then the 6 address
            // bytes.
            var cmd = StructPack.Pack("HB Br6b", CommandOpcode.LeReadLocalResolvableAddress, (byte)0, (byte)peerIdentityAddress.AddressType,
                                      peerIdentityAddress.ToByteArray());

            var result = (await SendHciCommandAsync<LeReadLocalResolvableAddressResponse>(CommandOpcode.LeReadLocalResolvableAddress, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        public async Task<ReadStaticAddressResponse> ReadStaticAddressAsync(CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "ReadStaticAddressAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.VendorReadStaticAddress, (byte)0);

            var result = (await SendHciCommandAsync<ReadStaticAddressResponse>(CommandOpcode.VendorReadStaticAddress, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        public async Task<SetTxPowerLevelResponse> SetTxPowerLevelAsync(TxPowerLeveldBm level, CancellationToken cancellationToken)
        {
            // Enum.IsDefined rejects integers cast to TxPowerLeveldBm that match no member, before
            // anything is sent.
            if (!Enum.IsDefined(typeof(TxPowerLeveldBm), level))
            {
                throw new ArgumentException($"Power level, {level}, is not valid. Value must be defined in TxPowerLeveldBm.", nameof(level));
            }
            ApiLoggingHelpers.LogApiCall(Logger, "SetTxPowerLevelAsync({0})", level);

            var cmd = StructPack.Pack("HBB", CommandOpcode.VendorSetTxPowerLevelCommand, (byte)1, level);

            var result = (await SendHciCommandAsync<SetTxPowerLevelResponse>(CommandOpcode.VendorSetTxPowerLevelCommand, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Initialize CSS
        /// </summary>
        /// <param name="slotPeriodUs"></param>
        /// <param name="numberOfSlots"></param>
        /// <param name="maxNumberOfHighPriorityConnections"></param>
        /// <param name="maxNumberOfLowPriorityConnections"></param>
        public void InitializeCSS(uint slotPeriodUs, uint numberOfSlots, ushort maxNumberOfHighPriorityConnections, ushort maxNumberOfLowPriorityConnections, IDataLoadBalancer loadBalancer)
        {
            // Replaces any previous CSS instance and subscribes the new instance's slot-change
            // handler. Dispose removes the handler of whichever instance is current at that time.
            CSS = new ConnectionStrictScheduling(this, slotPeriodUs, numberOfSlots, maxNumberOfHighPriorityConnections, maxNumberOfLowPriorityConnections, loadBalancer);
            _eventManager.OnCssSlotChange += CSS.OnCssSlotChange;
        }

        /// <summary>
        /// Send CSS Configuration command
        /// </summary>
        /// <returns></returns>
        public async Task<HciStatusResponse> ConfigureCSSAsync(uint slotPeriodUs, uint numberOfSlots, CancellationToken cancellationToken)
        {
            // The slot period must be a nonzero multiple of
            // CSSConstants.ConnectionIntervalMicroseconds. For example, with that constant equal
            // to N, 4·N passes and 4·N+1 is rejected.
            if (slotPeriodUs == 0 || (slotPeriodUs % CSSConstants.ConnectionIntervalMicroseconds) != 0)
            {
                throw new ArgumentException($"Slot timing: {slotPeriodUs}us, is not valid. Value must be a multiple of {CSSConstants.ConnectionIntervalMicroseconds}");
            }
            // Zero slots are rejected; any positive count is passed to the controller unchecked.
            if (numberOfSlots == 0)
            {
                throw new ArgumentException("Number of slots must be greater than 0.");
            }
            ApiLoggingHelpers.LogApiCall(Logger, "ConfigureCSSAsync({0}, {1})", slotPeriodUs, numberOfSlots);

            var cmd = StructPack.Pack("HBII", CommandOpcode.VendorCssConfigureCommand, (byte)0,slotPeriodUs, numberOfSlots);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.VendorCssConfigureCommand, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Send CSS Enable command
        /// </summary>
        /// <returns></returns>
        public async Task<HciStatusResponse> EnableCSSAsync(bool enable, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "EnableCSSAsync()");

            // The enable flag is sent as a single byte, 1 or 0.
            var cmd = StructPack.Pack("HBB", CommandOpcode.VendorCssEnableCommand, (byte)0, enable ? (byte)1 : (byte)0);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.VendorCssEnableCommand, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Send CSS Set Next Slot command
        /// </summary>
        /// <returns></returns>
        public async Task<HciStatusResponse> SetNextSlotCSSAsync(ushort nextSlotIndex, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "SetNextSlotCSSAsync({0})", nextSlotIndex);

            var cmd = StructPack.Pack("HBH", CommandOpcode.VendorCssSetNextSlotCommand, (byte)0, nextSlotIndex);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.VendorCssSetNextSlotCommand, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Change the scheduling slot index, within the CPD application space, for the connection handle that is generating these commands.
        /// </summary>
        public async Task<CssSlotChangeResponse> SetConnectionSlotCSSAsync(ConnectionHandle connectionHandle, ushort slotIndex, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.VendorCssSetConnSlotCommand);
            // An unknown handle throws before the in-progress flag is raised, so a bad handle
            // never leaves the flag set.
            ValidateIsKnownConnectionHandle(connectionHandle);

            // Only one slot change may be outstanding. While this flag is true,
            // EnsureCommandsAreAllowed rejects another VendorCssSetConnSlotCommand. The paths
            // below clear it on a failed status, on the response, on a timeout and on any other
            // exception.
            CssSetConnectionSlotInProgress = true;
            var cmd = StructPack.Pack("HBHH", CommandOpcode.VendorCssSetConnSlotCommand, (byte)0, connectionHandle.Value, slotIndex);

            // The waiter is registered before the send so that the slot-change response is not
            // missed.
            var responseWaiter = PrepareSecondaryResponse(CommandOpcode.VendorCssSetConnSlotCommand, connectionHandle.Value);

            SendResult<HciStatusResponse> statusResult;
            try
            {
                statusResult = await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.VendorCssSetConnSlotCommand, cmd, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                CssSetConnectionSlotInProgress = false;
                throw;
            }

            if (!statusResult.IsSuccess)
            {
                CssSetConnectionSlotInProgress = false;
                return CssSlotChangeResponse.CreateErrorResponse(statusResult.Status);
            }

            try
            {
                var result = await responseWaiter.WaitForResponseAsync<CssSlotChangeResponse>(connectionHandle.Value).ConfigureAwait(false);
                CssSetConnectionSlotInProgress = false;
                return result;
            }
            catch (HciTimeoutException e)
            {
                Logger.Warn("CssSlotChangeResponse: Timeout");
                CssSetConnectionSlotInProgress = false;
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
            catch
            {
                CssSetConnectionSlotInProgress = false;
                throw;
            }
        }

        /// <summary>
        /// Request the scheduling slot index for a connection handle.
        /// </summary>
        public async Task<CssReadConnectionSlotResponse> ReadConnectionSlotCSSAsync(ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.VendorCssReadConnSlotCommand);
            ApiLoggingHelpers.LogApiCall(Logger, "ReadConnectionSlotCSSAsync()");

            var cmd = StructPack.Pack("HBH", CommandOpcode.VendorCssReadConnSlotCommand, (byte)0, connectionHandle.Value);

            var result = (await SendHciCommandAsync<CssReadConnectionSlotResponse>(CommandOpcode.VendorCssReadConnSlotCommand, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <inheritdoc />
        public ushort GetMaxPacketTime(ushort requestedOctets)
        {
            // Note valid range is in table 2.3 of Bluetooth Core Spec 5.0, Volume 6 Part B
            if (requestedOctets < 27 ||
                requestedOctets > 251)
            {
                throw new ArgumentOutOfRangeException(nameof(requestedOctets),
                                                      "Valid range is 27 - 251");
            }
            // Worked as (octets + 14) × 8. For example, 27 octets give 328 and 251 octets give
            // 2120, so the ushort cast cannot overflow for the accepted range.
            var requestedTime = (ushort)((requestedOctets + 14) * 8);
            if (requestedTime < 328 ||
                requestedTime > 17040)
            {
                throw new ArgumentOutOfRangeException(nameof(requestedTime),
                                                      "Valid range is 328 - 17040");
            }

            return requestedTime;
        }

        /// <summary>
        /// LE Set Data Length is used by the Central to set data length parameters.
        /// </summary>
        public async Task<LeSetDataLengthResponse> SetDataLengthVSAsync(ConnectionHandle connectionHandle, ushort txOctets, ushort txTime, ushort rxOctets, ushort rxTime, CancellationToken cancellationToken)
        {
            // An unknown handle throws before the gate is taken.
            ValidateIsKnownConnectionHandle(connectionHandle);
            SendResult<LeSetDataLengthResponse> commandResult = null;

            // NOTE: This is a serial gate through the command pipe. !!

            await _setDataLengthVSSemaphore.WaitAsync(cancellationToken);

            // Timeout in ms
            var timeout = Convert.ToUInt16(1000);
            var dataLengthChangedResponseTCS = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // We must set this to some value because upon failure the event handler may not fire
            var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout));
            cancellationTokenSource.Token.Register(() => dataLengthChangedResponseTCS.TrySetCanceled());
            cancellationToken.Register(() => dataLengthChangedResponseTCS.TrySetCanceled());
            // ReSharper disable AccessToModifiedClosure
            Task LocalOnDataLengthChangedReceived(object sender, LeDataLengthChangeEventArgs eventArgs, CancellationToken token = default(CancellationToken))
            {
                dataLengthChangedResponseTCS.TrySetResult(true);
                return Task.CompletedTask;
            }

            try
            {
                // Subscribed inside the try so the finally always removes it; otherwise each call
                // would leave another handler on HciEvents.
                HciEvents.OnLeDataLengthChange += LocalOnDataLengthChangedReceived;

                var cmd = StructPack.Pack("HB HHHHH", CommandOpcode.VendorLeSetDataLengthCommand, (byte)0,
                                          connectionHandle.Value, txOctets, txTime, rxOctets, rxTime);

                // The 1000 ms timeout is passed to the send, together with the connection handle,
                // through the overload that takes a handle.
                commandResult = await SendHciCommandAsync<LeSetDataLengthResponse>(CommandOpcode.VendorLeSetDataLengthCommand, cmd, connectionHandle.Value, cancellationToken, TimeSpan.FromMilliseconds(timeout)).ConfigureAwait(false);

                if (!commandResult.IsSuccess)
                {
                    return commandResult.Result;
                }
            }
            catch (Exception e)
            {
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
            finally
            {
                // Released in finally so that a failed or cancelled send does not block later
                // calls.
                _setDataLengthVSSemaphore.Release();
                HciEvents.OnLeDataLengthChange -= LocalOnDataLengthChangedReceived;
            }

            // ReSharper restore AccessToModifiedClosure

            return commandResult.Result;
        }

        // ncrunch: no coverage start
        /// <summary>
        /// Selects the antenna to be used globally; see BL653, BL654, and BL652 vendor-specific HCI User Guide for more information about attributes
        /// </summary>
        /// <param name="antenna">one of the many possible attributes to set. can be 0 = internal or 1 = external antenna</param>
        public async Task<HciStatusResponse> SetAntennaAsync(Antenna antenna, CancellationToken cancellationToken)
        {
            // Rejects integers cast to Antenna that match no member, before anything is sent.
            if (!Enum.IsDefined(typeof(Antenna), antenna))
            {
                throw new ArgumentException($"Antenna {antenna}, is invalid. It must be defined in {nameof(Antenna)}.", nameof(antenna));
            }
            ApiLoggingHelpers.LogApiCall(Logger, "SetAntennaAsync({0})", antenna);

            var cmd = StructPack.Pack("HBB", CommandOpcode.VendorSetAntennaCommand, (byte)1, antenna);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.VendorSetAntennaCommand, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// This command is used to indicate the Central's preferred values for the PHY to be used for all subsequent connections.
        /// </summary>
        public virtual async Task<HciStatusResponse> LeSetDefaultPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.LeSetDefaultPhy);
            ApiLoggingHelpers.LogApiCall(Logger, "LeSetDefaultPhyAsync({0}, {1}, {2})", allPhys, txPhys, rxPhys);

            var cmd = StructPack.Pack("HB 3B", CommandOpcode.LeSetDefaultPhy, (byte)0, (byte)allPhys, (byte)txPhys, (byte)rxPhys);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetDefaultPhy, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Sets the scan config.
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<HciStatusResponse> SetVSScanCfgAsync(ScanMode mode, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.VendorSetScanCfg);
            byte modeByte = 0x00;

            ApiLoggingHelpers.LogApiCall(Logger, "SetVSScanCfg");
            // Modes not listed fall through with modeByte 0x00, the same as Legacy.
            switch (mode)
            {
            case ScanMode.Legacy:
                modeByte = 0x00;
                break;

            case ScanMode.Extended1M:
                modeByte = 0x01;
                break;

            case ScanMode.LRConnectable:
                modeByte = 0x02;
                break;

            default:
                break;
            }

            var cmd = StructPack.Pack("HB IB", CommandOpcode.VendorSetScanCfg, (byte)0, modeByte, 0x00000);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.VendorSetScanCfg, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Sets the local identity resolving key (IRK).
        /// </summary>
        public virtual async Task<HciStatusResponse> SetVSSLocalIRK(AddressType own_addr_type, byte[] localIrk, CancellationToken cancellationToken)
        {
            if (localIrk == null)
                throw new ArgumentNullException(nameof(localIrk));

            // The IRK must be exactly 16 bytes; null or any other length throws before the opcode
            // check.
            if (localIrk.Length != 16)
                throw new ArgumentException("IRK must be exactly 128 bits / 16 bytes long", nameof(localIrk));

            EnsureCommandsAreAllowed(CommandOpcode.VendorSetLocalIRK);
            ApiLoggingHelpers.LogApiCall(Logger, "SetLocalIRK");

            var cmd = StructPack.Pack("HB B 16b", CommandOpcode.VendorSetLocalIRK, (byte)0, (byte)own_addr_type, localIrk);

            var result = (await SendHciCommandAsync<HciStatusResponse>(CommandOpcode.VendorSetLocalIRK, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Sends the HCI proximity command
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<ProximityCommandResponse> SendHciProximityCommandAsync(byte[] data,CancellationToken cancellationToken)
        {
            // A null payload is rejected; its length is packed ahead of the bytes.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            EnsureCommandsAreAllowed(CommandOpcode.JalvivikProximityCommand);

            var cmd = StructPack.Pack("HBb", CommandOpcode.JalvivikProximityCommand, data.Length, data);

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, "SendHciProximityCommandAsync(..) - sending command: {0}", cmd.ToHexString(false));
            }
            var result = await SendHciCommandAsync<ProximityCommandResponse>(CommandOpcode.JalvivikProximityCommand, cmd, cancellationToken).ConfigureAwait(false);
            Logger.Debug("SendHciProximityCommand result: {0}", result);
            return result.Result;
        }

        /// <summary>
        /// Sends the HCI pic command
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<PicCommandResponse> SendHciPicCommandAsync(byte[] data, CancellationToken cancellationToken)
        {
            // No timeout is given, so the Communicator's default applies; the payload is padded to
            // 60 bytes.
            return await SendHciPicCommandExAsync(data, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// JALVIVIKGetSupportedSecurityCredentials obtains a list of Vendor's Security Model types supported on the current platform 0x44.
        /// </summary>
        // ncrunch: no coverage start
        public virtual async Task<SupportedSecurityCredentialsResponse> JalvivikGetSupportedCredentialsAsync(CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.JalvivikGetSupportedSecurityCredentials);
            ApiLoggingHelpers.LogApiCall(Logger, "JALVIVIK JalvivikGetSupportedCredentialsAsync()");

            var cmd = StructPack.Pack("HB", CommandOpcode.JalvivikGetSupportedSecurityCredentials, (byte)0);

            var result = (await SendHciCommandAsync<SupportedSecurityCredentialsResponse>(CommandOpcode.JalvivikGetSupportedSecurityCredentials, cmd, cancellationToken).ConfigureAwait(false)).Result;
            return result;
        }

        /// <summary>
        /// Sends the HCI PIC command to set the LED pattern on either or both of the left and right buds.
        /// Only NoahLink+ is capable of this operation.
        /// Streaming Noahlink will throw a <seealso cref="NoahLinkUnsupportedConfigurationException"/>
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <exception cref="ArgumentNullException"><paramref name="left"/> is null</exception>
        /// <exception cref="NoahLinkUnsupportedConfigurationException">On Streaming NoahLink, if <paramref name="left"/> is null - the left bud does not support the LED operation </exception>
        /// <returns></returns>
        // ncrunch: no coverage start
        public virtual async Task SetLedPatternAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "SetLedPatternAsync(left:{0}, right:{1})", left.HasValue ? left.Value.ToString() : "<not set>", right.HasValue ? right.Value.ToString() : "<not set>");
            // The timeout comes from NibelungOptionsDefaults, not from the options passed to the
            // constructor.
            var timeout = NibelungOptionsDefaults.GetHCIPicLedCommandResponseTimeout();

            // With both sides set, one combined command is sent. With one side set, only that side
            // is sent. With neither set, nothing is sent.
            if (left.HasValue && right.HasValue)
            {
                await SendHciPicCommandExAsync(AirLinkLedHelpers.EncodeLedCommand(left.Value, right.Value), timeout, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (left.HasValue)
            {
                await SendHciPicCommandExAsync(AirLinkLedHelpers.EncodeLedCommand(left.Value, AirLinkLedHelpers.LedSide.Left), timeout, cancellationToken).ConfigureAwait(false);
            }

            if (right.HasValue)
            {
                await SendHciPicCommandExAsync(AirLinkLedHelpers.EncodeLedCommand(right.Value, AirLinkLedHelpers.LedSide.Right), timeout, cancellationToken).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Send an HCI Command and wait for response of this command
        /// </summary>
        /// <returns>the command result of this command, or an expection if failed</returns>
        // ncrunch: no coverage start
        public virtual async Task<SendResult<T>> SendHciCommandAsync<T>(CommandOpcode commandOpcode, byte[] data, CancellationToken cancellationToken, TimeSpan? timeout = null, string extraInfo = null)
            where T : CommandResponseBase
        {
            // Throws before sending while the reader is stopped. Handle -1 is passed for commands
            // not tied to a connection.
            if (!IsReaderRunning)
            {
                // handle Error
                throw new HciCommandException(commandOpcode, "Calling SendHciCommandAsync({0}) while Reader is stopped", commandOpcode);
            }

            return await Communicator.SendCommandAsync<T>(commandOpcode, data, -1, cancellationToken, timeout, extraInfo).ConfigureAwait(false);
        }

        // ncrunch: no coverage start
        public virtual async Task<SendResult<T>> SendHciCommandAsync<T>(CommandOpcode commandOpcode, byte[] data, int connectionHandleValue, CancellationToken cancellationToken, TimeSpan? timeout = null)
            where T : CommandResponseBase
        {
            // Same reader check as the overload above; the connection handle is passed to the
            // Communicator with the command.
            if (!IsReaderRunning)
            {
                // handle Error
                throw new HciCommandException(commandOpcode, "Calling SendHciCommandAsync({0}, Connection Handle: {1}) while Reader is stopped", commandOpcode, connectionHandleValue);
            }

            return await Communicator.SendCommandAsync<T>(commandOpcode, data, connectionHandleValue, cancellationToken, timeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Must be called before the command it waits for is sent, so that an early completion
        /// event finds the waiter.
        /// </summary>
        public virtual PendingCommand PrepareSecondaryResponse(CommandOpcode commandOpcode, int connectionHandleValue)
        {
            return Communicator.PrepareSecondaryResponse(commandOpcode, connectionHandleValue);
        }

        /// <summary>
        /// Checks to see if connection is in our Connection list
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <returns></returns>
        public virtual bool IsKnownConnectionHandle(ConnectionHandle connectionHandle)
        {
            // An unknown handle gives false here instead of throwing.
            if (!ValidateIsKnownConnectionHandle(connectionHandle, false))
                return false;

            return _connectionList.TryGetConnection(connectionHandle) != null;
        }

        #region Extendable HCI
        public CommandOpcode GetRegisteredOpcode(ushort opcodeValue)
        {
            return _eventManager.GetRegisteredOpcode(opcodeValue);
        }

        /// <summary>
        /// Registers an HCI Command for use
        /// </summary>
        /// <param name="opcode"></param>
        /// <param name="commandCompleteHandler"></param>
        public virtual void RegisterCustomHciCommand(CommandOpcode opcode, CreateFromDataHandler commandCompleteHandler)
        {
            // A null opcode is rejected before it reaches the event manager.
            if (opcode == null)
                throw new ArgumentNullException(nameof(opcode));

            _eventManager.RegisterCustomHciCommand(opcode, commandCompleteHandler);
        }

        public virtual bool RemoveCustomHciCommand(CommandOpcode opcode)
        {
            if (opcode == null)
                throw new ArgumentNullException(nameof(opcode));

            return _eventManager.RemoveCustomHciCommand(opcode);
        }

        public virtual void RemoveCustomHciCommands(params CommandOpcode[] opcodes)
        {
            if (opcodes == null)
                throw new ArgumentNullException(nameof(opcodes));

            // Each opcode is removed separately; the per-opcode result is not reported.
            foreach (var commandOpcode in opcodes)
            {
                _eventManager.RemoveCustomHciCommand(commandOpcode);
            }
        }

        public virtual bool IsHciCommandRegistered(CommandOpcode opcode)
        {
            if (opcode == null)
                throw new ArgumentNullException(nameof(opcode));

            return _eventManager.IsHciCommandRegistered(opcode);
        }

        public void SetLeStartEncryptionConnectionHandle(ConnectionHandle connectionHandle)
        {
            _eventManager.SetLeStartEncryptionConnectionHandle(connectionHandle);
        }

        public void ResetLeStartEncryptionConnectionHandle()
        {
            _eventManager.ResetLeStartEncryptionConnectionHandle();
        }
        #endregion
        #endregion

        #region Special Logic and Helpers

        /// <summary>
        /// Sends the HCI PIC command with padded output to 60 bytes and log
        /// </summary>
        // ncrunch: no coverage start
        protected virtual async Task<PicCommandResponse> SendHciPicCommandExAsync(byte[] data, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (timeout != null)
            {
                // Negative timeouts are rejected; zero is accepted, and null selects the
                // Communicator's default.
                if ((long)timeout.Value.TotalMilliseconds < 0)
                    throw new ArgumentOutOfRangeException(nameof(timeout), "Must be positive");
            }

            // Payloads longer than 60 bytes are rejected. Shorter ones are padded, for example 12
            // bytes become 60, and exactly 60 are sent as they are.
            if (data.Length > 60)
                throw new ArgumentException($"Cannot send more than {60} bytes", nameof(data));

            if (data.Length < 60)
            {
                // max PIC output size. we must pad buffers out so we get full PIC responses.
                data = data.PadBuffer(60);
            }
            // The argument checks above run before the opcode check, so argument errors surface
            // even while a reset is in progress.
            EnsureCommandsAreAllowed(CommandOpcode.JalvivikPicCommand);

            var parmsString = (timeout == null) ? "<default>" : timeout.Value.ToString();
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, "SendHciPicCommandEx(" + data.ToHexString(false) + ", timeout: " + parmsString + ")");
            }

            var cmd = StructPack.Pack("HB b", CommandOpcode.JalvivikPicCommand, data.Length, data);

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SendHciPicCommandEx(..) - sending command: " + cmd.DebugBufferToString());
            }
            var result = await SendHciCommandAsync<PicCommandResponse>(CommandOpcode.JalvivikPicCommand, cmd, cancellationToken, timeout).ConfigureAwait(false);
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"SendHciPicCommandEx result: {result}");
            }

            return result.Result;
        }

        public async Task InternalAddConnectionAsync(IConnection connection, CancellationToken cancellationToken)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            // The connection goes into the list first, then it is registered with the
            // communication manager under its priority, and then CSS, if configured, records its
            // handle.
            await _connectionList.AddConnectionAsync(connection, cancellationToken).ConfigureAwait(false);

            _communicationManager.AddConnection(connection.ConnectionHandle, connection.ConnectionPriority);

            CSS?.UpdateLastCssDevicesConnectionHandle(connection.ConnectionHandle);
        }

        // ncrunch: no coverage start
        public async Task<ReadRemoteVersionInfoResponse> ReadRemoteVersionInfoInternalAsync(
            ConnectionHandle connectionHandle, TimeSpan? waitTimeout, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(CommandOpcode.ReadRemoteVersionInfo);
            ApiLoggingHelpers.LogApiCall(Logger, "ReadRemoteVersionInfo()");

            var cmd = StructPack.Pack("HB H", CommandOpcode.ReadRemoteVersionInfo, (byte)0, connectionHandle.Value);

            var responseWaiter = PrepareSecondaryResponse(CommandOpcode.ReadRemoteVersionInfo, connectionHandle.Value);
            // The same waiter is also handed to the connect manager for this handle.
            _connectManager.SetReadRemoteVersionInfoWaiter(connectionHandle, responseWaiter);

            var statusResult = await SendHciCommandAsync<CommandStatusResponse>(CommandOpcode.ReadRemoteVersionInfo, cmd, cancellationToken).ConfigureAwait(false);
            if (!statusResult.IsSuccess)
                return ReadRemoteVersionInfoResponse.CreateErrorResponse((byte)statusResult.Status, connectionHandle);

            try
            {
                // waitTimeout may be null; the public ReadRemoteVersionInfoAsync always passes
                // null.
                return await responseWaiter.WaitForResponseAsync<ReadRemoteVersionInfoResponse>(connectionHandle.Value, waitTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (HciTimeoutException e)
            {
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
            catch (HciCommandStatusException ex) when (ex.Status == HciErrorCode.ReadRemoteVersionInfoUnsupported)
            {
                // An unsupported status becomes an error response instead of an exception. Other
                // status exceptions propagate.
                return ReadRemoteVersionInfoResponse.CreateErrorResponse((byte) ex.Status, connectionHandle);
            }
        }

        // ncrunch: no coverage end

        // ncrunch: no coverage start
        public virtual void EnsureCommandsAreAllowed(params CommandOpcode[] opcodes)
        {
            if (opcodes == null)
                throw new ArgumentNullException(nameof(opcodes));

            // Opcodes are checked in order, and the first failing check throws. This method never
            // sends anything.
            foreach (var commandOpcode in opcodes)
            {
                EnsureCommandsAreAllowed(commandOpcode);
            }
        }

        public virtual void EnsureCommandsAreAllowed(CommandOpcode opcode)
        {
            if (opcode == null)
                throw new ArgumentNullException(nameof(opcode));

            // Every opcode is refused while a reset is in progress, including the reset opcode
            // itself.
            EnsureResetNotInProgress();

            if (opcode == CommandOpcode.LeSetExtendedScanParameters)
            {
                // Scan parameters cannot change while a scan is running.
                EnsureScanNotRunning();
            }
            else if (opcode == CommandOpcode.LeExtendedCreateConnection || opcode == CommandOpcode.LeSetRandomAddress)
            {
                // Creating a connection and setting the random address are both refused while a
                // connect is in progress or a scan is running.
                EnsureCreateConnectionNotInProgress();
                EnsureScanNotRunning();
            }
            else if (opcode == CommandOpcode.LeCreateConnectionCancel)
            {
                // A pending connect may always be cancelled.
            }
            else if (opcode == CommandOpcode.LeAddDeviceToWhiteList || opcode == CommandOpcode.LeRemoveDeviceFromWhiteList || opcode == CommandOpcode.LeClearWhiteList)
            {
                // We can only add / remove / Clear connections from the white list if we are not trying to connect.
                if (ConnectUsesWhitelist)
                    EnsureCreateConnectionNotInProgress();
            }
            else if (opcode == CommandOpcode.LeClearResolvingList || opcode == CommandOpcode.LeSetAddressResolutionEnable || opcode == CommandOpcode.LeAddDeviceToResolvingList)
            {
                // We can only add / remove / Clear connections from the Resolve list if we are not trying to connect.
                if (ConnectUsesWhitelist)
                    EnsureCreateConnectionNotInProgress();
            }
            else if (opcode == CommandOpcode.VendorCssSetConnSlotCommand)
            {
                // Only one CSS set-connection-slot command may be outstanding. Opcodes not listed
                // in this chain need only the reset check.
                EnsureCssSetConnectionSlotNotInProgress();
            }
        }

        private async Task<byte[]> ReadSupportedCommandsAsync(CancellationToken cancellationToken)
        {
            var result = await ReadLocalSupportedCommandsAsync(cancellationToken).ConfigureAwait(false);

            if (!result.IsSuccess)
            {
                Logger.Error("Unable to read HCI Local Supported Commands (ReadLocalSupportedCommandsAsync() failed: {0})", result.StatusMessage);
                // On failure, the status message is logged and null is returned.
                return null;
            }

            return result.GetSupportedCommands();
        }

        private async Task<bool> ReadInitializeBufferSizeAsync(CancellationToken cancellationToken)
        {
            // Read LESize
            var result = await LeReadBufferSizeAsync(cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                Logger.Error("Unable to read HCI Buffer Size (LeReadBufferSize() failed: {0})", result.StatusMessage);
                return false;
            }

            Logger.Debug("ReadInitializeBufferSize: {0}", result);

            var size = result.LeDataPacketLength;
            var numPackets = result.TotalNumLeDataPackets;

            // A zero packet length leaves no usable payload size, so initialisation stops with an
            // exception here.
            if (size == 0)
            {
                Logger.Error("Unable to read HCI Buffer Size (LE ReadBufferSize() failed - zero data packet length");
                throw new HciException("Unable to read HCI Buffer Size (LE ReadBufferSize() failed - zero data packet length");
            }

            // store max buffer sizes
            AclDataPacketLength = size;
            AclTotalDataPackets = numPackets;
            Logger.Debug("Setting AclDataPacketLength to {0} (max ACL data packet length)", AclDataPacketLength);
            Logger.Debug("Setting AclTotalDataPackets to {0} (total number of ACL data buffers)", AclTotalDataPackets);

            // The same size and packet count go to the communication manager for data buffering.
            _communicationManager.SetDataBufferSize(size, numPackets);
            return true;
        }
        // ncrunch: no coverage end

        private void ValidateDumpUpdateConnectionArguments(ConnectionHandle connectionHandle, ushort connIntervalMin, ushort connIntervalMax, ushort connLatency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength)
        {
            ValidateIsKnownConnectionHandle(connectionHandle);

            HciParameterValidator.ValidateExtendedConnectionPhyParameters(connIntervalMin, connIntervalMax, connLatency, supervisionTimeout, minCeLength, maxCeLength);

            // supervisionTimeout is in 10 ms units, so 400 gives 4 s. The intervals are logged in
            // 1.25 ms units, so 24 gives 30 ms.
            var supervisionTimeoutTimespan = TimeSpan.FromMilliseconds(supervisionTimeout * 10);
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, "LeConnectionUpdate():\r\n" +
                                                        "\tConnectionHandle    : {0}\r\n" +
                                                        "\tConnection-Interval : {1} mu - {3} mu ({2:0.00} ms - {4:0.00} ms)\r\n" +
                                                        "\tconnLatency         : {5}\r\n" +
                                                        "\tsupervisionTimeout  : {6} ({7} in x10 ms units)\r\n" +
                                                        "\tCE-Length           : {8} - {9}", connectionHandle, connIntervalMin, connIntervalMin * 1.25, connIntervalMax, connIntervalMax * 1.25,
                                             connLatency, supervisionTimeoutTimespan, supervisionTimeout,
                                             minCeLength, maxCeLength);
            }
        }

        private static Task ConnectionListOnConnectionAdded(object sender, ConnectionAdddedEventArgs e, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private async Task ConnectionListOnConnectionRemovedAsync(object sender, ConnectionRemovedEventArgs e, CancellationToken cancellationToken)
        {
            // In this order, the handle is dropped from the communication manager and pending
            // L2CAP waits on it are aborted before OnConnectionRemoved subscribers run.
            _communicationManager.RemoveConnection(e.ConnectionHandle);

            _waitForL2CapResponseFactory.AbortWaiting(e.ConnectionHandle);

            await OnConnectionRemovedReceivedAsync(this, e.ConnectionHandle, cancellationToken).ConfigureAwait(false);
        }

        // ncrunch: no coverage start
        protected static Exception MapAggregateException(AggregateException ex, string context)
        {
            // ex may be null; the result is then a new HciException with no inner exception.
            var flat = ex?.Flatten();
            var contextMessage = "Exception in " + context;
            return MapRethrowingException(flat, contextMessage);
        }

        private async Task ResetAllConnections(CancellationToken cancellationToken)
        {
            // The list is emptied first, then the removed-connection cache is cleared, and only
            // then are OnResetAllConnections subscribers told, so they see no remaining
            // connections.
            await RemoveAllConnections(cancellationToken).ConfigureAwait(false);
            _removedConnectionCache.Clear();

            // Let the user know that a reset was performed and all connections are closed.
            await OnResetAllConnectionsReceivedAsync(this, cancellationToken).ConfigureAwait(false);
        }

        private static Exception MapRethrowingException(Exception ex, string context)
        {
            if (ex is HciException)
                return ex;

            return new HciException(context, ex);
        }

        private async Task HCIEventsOnDisconnect(object sender, DisconnectEventArgs disconnectEventArgs, CancellationToken cancellationToken)
        {
            IConnection removedConnection = null;
            var connectionHandle = disconnectEventArgs.ConnectionHandle; //< avoid closure on arg var vs copied var
            try
            {
                // The connection is taken out of the list before its own OnDisconnect fires, so
                // those handlers see it already gone. When the handle is not in the list, the
                // result is null and no per-connection event is raised.
                removedConnection = await _connectionList.RemoveConnectionAsync(disconnectEventArgs.ConnectionHandle, false, false, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Runs in finally so the CSS entry for the handle is removed even when removal
                // from the list throws.
                CSS?.RemoveCssDeviceAsync(connectionHandle, cancellationToken);
            }

            ApiLoggingHelpers.LogApiEvent(Logger, "Connection Disconnect EVENT : Connection Handle: {0} - \"{1} ({2})\"", disconnectEventArgs.ConnectionHandle, disconnectEventArgs.ReasonText, disconnectEventArgs.Reason);

            if (removedConnection != null)
            {
                await removedConnection.FireOnDisconnectAsync(disconnectEventArgs.Reason, disconnectEventArgs.ReasonText, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a reset command (or Vendor_GPIO_Reset) to the module.
        /// <remarks>This is a blocking call which waits 2 seconds for response before timing out.</remarks>
        /// </summary>
        /// <returns>The result of the HCI Reset command</returns>
        private async Task<HciStatusResponse> SendResetCommandAsync(CommandOpcode resetCommand, CancellationToken cancellationToken)
        {
            EnsureCommandsAreAllowed(resetCommand);

            var cmd = StructPack.Pack("HB", resetCommand, (byte)0);

            // ResetInProgress is raised only after EnsureCommandsAreAllowed has passed, because
            // that check calls EnsureResetNotInProgress and would otherwise reject this very
            // reset. While the flag is set, every command that goes through
            // EnsureCommandsAreAllowed throws, so nothing else from this layer can interleave with
            // the reset.
            ResetInProgress = true;

            try
            {
                // Sent through the Communicator directly rather than through SendHciCommandAsync,
                // so the reader-running check there does not apply to the reset.
                var commandStatus = await Communicator.SendCommandAsync<HciStatusResponse>(resetCommand, cmd, cancellationToken).ConfigureAwait(false);
                if (commandStatus.IsSuccess)
                {
                    // Reset was successful.  We need to remove all open connections
                    // since the module is no longer aware of them.
                    await ResetAllConnections(cancellationToken).ConfigureAwait(false);
                }
                // If it failed, the Communicator was still update, thus all command
                // buffers (and other data) should still be accurate.
                return commandStatus.Result;
            }
            catch (AggregateException ex)
            {
                // Nested aggregate exceptions are flattened. An HciException is passed on
                // unchanged; anything else is wrapped in an HciException whose message names
                // SendHciCommandAsync.
                throw MapAggregateException(ex, nameof(SendHciCommandAsync));
            }
            finally
            {
                // Cleared in finally so that a failed, cancelled or timed-out reset does not leave
                // the layer refusing every later command.
                ResetInProgress = false;
            }
        }

        /// <summary>
        /// Register API commands and events
        /// </summary>
        // ncrunch: no coverage start
        private void RegisterExtendedCommands()
        {
            // Called from the constructor so every vendor opcode this class sends is registered
            // with the event manager before the first command. Null is passed where no response
            // parser is given.
            RegisterCustomHciCommand(CommandOpcode.VendorReadStaticAddress, ReadStaticAddressResponse.CreateFromData);
            RegisterCustomHciCommand(CommandOpcode.VendorSetTxPowerLevelCommand, SetTxPowerLevelResponse.CreateFromData);
            RegisterCustomHciCommand(CommandOpcode.VendorCssConfigureCommand, null);
            RegisterCustomHciCommand(CommandOpcode.VendorCssEnableCommand, null);
            RegisterCustomHciCommand(CommandOpcode.VendorCssSetNextSlotCommand, null);
            RegisterCustomHciCommand(CommandOpcode.VendorCssSetConnSlotCommand, null);
            RegisterCustomHciCommand(CommandOpcode.VendorCssReadConnSlotCommand, CssReadConnectionSlotResponse.CreateFromData);
            RegisterCustomHciCommand(CommandOpcode.VendorSetAntennaCommand, null);
            RegisterCustomHciCommand(CommandOpcode.VendorSetScanCfg, null);
            RegisterCustomHciCommand(CommandOpcode.VendorSetLocalIRK, null);
            RegisterCustomHciCommand(CommandOpcode.JalvivikGetSupportedSecurityCredentials, SupportedSecurityCredentialsResponse.CreateFromData);
            RegisterCustomHciCommand(CommandOpcode.JalvivikProximityCommand, ProximityCommandResponse.CreateFromData);
            RegisterCustomHciCommand(CommandOpcode.JalvivikPicCommand, PicCommandResponse.CreateFromData);
        }
        // ncrunch: no coverage end

        #endregion
        #region Validators
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool ValidateIsKnownConnectionHandle(ConnectionHandle connectionHandle, bool throwOnUnknownHandle = true)
        {
            // A handle is known only when it is in the connection list. With throwOnUnknownHandle
            // false, an unknown handle just yields false.
            if (_connectionList.TryGetConnection(connectionHandle) == null)
            {
                if (throwOnUnknownHandle)
                    HciExceptionHelpers.LogThrowHciUnknownHandleException(Logger, "ValidateIsKnownConnectionHandle", "Unknown Connection Handle: {0}", connectionHandle);
                return false;
            }
            return true;
        }

        protected virtual async Task AddConnectionAsync(IConnection connection, CancellationToken cancellationToken)
        {
            await InternalAddConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes all connections.
        /// </summary>
        protected virtual async Task RemoveAllConnections(CancellationToken cancellationToken)
        {
            try
            {
                await _connectionList.RemoveAllConnectionsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error closing all connections : {0}", e.Message);
            }
        }

        // ncrunch: no coverage start
        protected virtual async Task OnConnectionRemovedReceivedAsync(object sender, ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            // The delegate is read into a local once so that a handler removed between the check
            // and the call cannot cause a null dereference.
            var connectionRemoved = OnConnectionRemoved;
            if (connectionRemoved != null)
            {
                var eventArgs = new ConnectionRemovedEventArgs(connectionHandle);
                await EventHelpers.InvokeUserEventAsync(sender, nameof(OnConnectionRemoved), connectionRemoved, eventArgs, InvokeMethodAsync.AlwaysInvoke, cancellationToken).ConfigureAwait(false);
            }
        }
        // ncrunch: no coverage end

        // ncrunch: no coverage start
        protected virtual async Task OnResetAllConnectionsReceivedAsync(object sender, CancellationToken cancellationToken)
        {
            // The delegate is copied once for the same reason as in
            // OnConnectionRemovedReceivedAsync.
            var connectionRemoved = OnResetAllConnections;
            if (connectionRemoved != null)
            {
                await EventHelpers.InvokeUserEventAsync(sender, nameof(OnResetAllConnections), connectionRemoved, InvokeMethodAsync.AlwaysInvoke, cancellationToken).ConfigureAwait(false);
            }
        }
        // ncrunch: no coverage end

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void EnsureScanNotRunning()
        {
            if (ScanIsRunning)
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "EnsureScanNotRunning", "Scanning is running!");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void EnsureResetNotInProgress()
        {
            if (ResetInProgress)
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "EnsureResetNotInProgress", "Reset command in progress!");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void EnsureCreateConnectionNotInProgress()
        {
            if (ConnectInProgress)
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "EnsureCreateConnectionNotInProgress", "LE Create Connection already in progress!");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void EnsureCreateConnectionInProgress()
        {
            if (!ConnectInProgress)
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "EnsureCreateConnectionInProgress", "LE Create Connection is not in progress!");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void EnsureCssSetConnectionSlotNotInProgress()
        {
            if (CssSetConnectionSlotInProgress)
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "EnsureCssSetConnectionSlotNotInProgress", "CSS Set Connection Slot already in progress!");
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first Dispose(true) does the cleanup; later calls and Dispose(false) do
            // nothing.
            if (disposing && !_disposed)
            {
                _disposed = true;
                if (CSS != null)
                {
                    // The slot-change handler is removed before CSS itself is disposed.
                    _eventManager.OnCssSlotChange -= CSS.OnCssSlotChange;
                }

                HciEvents.OnDisconnect -= HCIEventsOnDisconnect;
                CSS?.Dispose();

                // Drops all OnConnectionRemoved subscribers so the layer keeps no references to
                // them.
                OnConnectionRemoved = null;

                _connectionList.OnConnectionRemoved -= ConnectionListOnConnectionRemovedAsync;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
