/*
 * Connects a device handle to the higher HCI layers and moves traffic both ways on its own
 * threads. A reader thread reports received HCI events, LE meta events, ACL data and
 * security-manager responses through callbacks here. Events first pass an optional interceptor;
 * events and data then go onto two blocking collections, and each collection is drained in order
 * by its own background dispatch thread. Outgoing commands are checked against the
 * supported-commands set and handed to the command manager, while outgoing ACL data is queued on
 * the communication manager; a sender thread pulls from both queues through delegates. All threads
 * share one cancellation token and a countdown event, which Dispose uses to cancel them and wait
 * for them to stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.Core.Domain;
using Syvonor.HCI.Exceptions;
using Syvonor.HCI.Manager.Event;
using Syvonor.HCI.Manager.PackageReader;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
    /// <summary>
    /// Low level communications with device
    /// </summary>
    public class Communicator : ICommunicator, IDisposable, IHciDataDispatcher
    {
        #region Class Data

        /// <summary>
        /// The logger
        /// </summary>
        private static ILogger Logger
        {
            // A logger is fetched from the log manager on every access rather than held in a
            // field.
            get { return LogManager.GetLogger<Communicator>(); }
        }

        /// <summary>
        /// Written directly by the dispatch threads, because the field itself is passed as their
        /// out parameter; they are read only for the running-threads text shown during Dispose.
        /// </summary>
        private bool _dispatchDataRunning;
        private bool _dispatchEventsRunning;

        /// <summary>
        /// Gets the event interceptor.
        /// </summary>
        public IEventInterceptor EventInterceptor
        {
            [DebuggerStepThrough]
            get => _eventInterceptor;
            [DebuggerStepThrough]
            set
            {
                // Clearing the interceptor with null makes every event pass through unfiltered
                // (see InterceptHciEvent).
                Logger.Debug(value == null
                    ? "EventInterceptor cleared"
                    : "EventInterceptor set up");
                _eventInterceptor = value;
            }
        }

        /// <summary>
        /// Filled by the reader-thread callback SecurityCommandResponseReceived and drained by
        /// SendSecurityManagerCommand.
        /// </summary>
        private readonly BlockingCollection<byte[]> _securityManagerCommandResponses = new BlockingCollection<byte[]>();
        /// <summary>
        /// Allows only one security manager command in flight at a time, so the next response taken
        /// from the queue belongs to the command just sent.
        /// </summary>
        private readonly object _securityCommandLock = new object();

        #endregion

        #region Contructor
        /// <summary>
        /// Initializes a new instance of <see cref="Communicator" /> class.
        /// </summary>
        /// <param name="device">The device handle.</param>
        /// <param name="hciEvents">The HCI events structure to dispatch events to.</param>
        /// <param name="hciEventSender">The HCI event sender for high level events.</param>
        /// <param name="communicationManager">The communication manager.</param>
        /// <param name="commandManager">The command manager.</param>
        /// <param name="eventManager">The event manager.</param>
        /// <param name="options">The options.</param>
        /// <param name="perfCounterHelper">Performance counter helper</param>
        /// <param name="deviceIoWrapper">The device io wrapper.</param>
        /// <param name="blePackageReader">The ble package reader.</param>
        /// <exception cref="System.ArgumentNullException">
        /// options
        /// or
        /// perfCounterHelper
        /// or
        /// deviceIoWrapper
        /// or
        /// blePackageReader
        /// or
        /// device
        /// or
        /// hciEvents
        /// or
        /// hciEventSender
        /// or
        /// communicationManager
        /// or
        /// commandManager
        /// or
        /// eventManager
        /// </exception>
        public Communicator(IDevice device,
                            IHciEvents hciEvents,
                            IHciEventSender hciEventSender,
                            ICommunicationManager communicationManager,
                            ICommandManager commandManager,
                            IEventManager eventManager,
                            NibelungOptions options,
                            IPerfCounterHelper perfCounterHelper,
                            IDeviceIoWrapper deviceIoWrapper,
                            IBlePackageReader blePackageReader)
        {
            // Every dependency is validated before any thread object is built, so a null argument
            // leaves no threads started.
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            if (perfCounterHelper == null)
            {
                throw new ArgumentNullException(nameof(perfCounterHelper));
            }
            if (deviceIoWrapper == null)
            {
                throw new ArgumentNullException(nameof(deviceIoWrapper));
            }
            if (blePackageReader == null)
            {
                throw new ArgumentNullException(nameof(blePackageReader));
            }

            Logger.Debug(string.Empty);
            Logger.Debug("=================== Constructing Communicator =================== ");
            Logger.Debug("Using IO Wrapper: {0}", deviceIoWrapper.GetType().Name);
            
            // Created before the threads so the reader, sender and dispatch threads all observe
            // the one token that Dispose cancels.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            Device = device ?? throw new ArgumentNullException("device");
            HciEvents = hciEvents ?? throw new ArgumentNullException("hciEvents");
            _hciEventSender = hciEventSender ?? throw new ArgumentNullException("hciEventSender");
            _communicationManager = communicationManager ?? throw new ArgumentNullException("communicationManager");
            _commandManager = commandManager ?? throw new ArgumentNullException("commandManager");
            _eventManager = eventManager ?? throw new ArgumentNullException("eventManager");

            // Both collections must exist before StartDispatchThreads runs, because the dispatch
            // threads consume them and the reader callbacks add to them.
            _dispatchEventCollection = new BlockingCollection<IncomingEvent>();
            _dispatchDataCollection = new BlockingCollection<IncomingData>();

            // The reader's callbacks are wired to private methods here, but the reader is not
            // started; callers must call StartReader.
            _readerThread = new ReaderThread(Device, _closeDownEvent, perfCounterHelper, deviceIoWrapper, blePackageReader)
                            {
                                L2CAPDataReceived = L2CAPDataReceived,
                                HciEventReceived = HciEventReceived,
                                HciLeMetaEventReceived = HciLeMetaEventReceived,
                                SecurityCommandResponseReceived = SecurityCommandResponseReceived,
                                CancellationToken = _cancellationToken
                            };

            // The sender pulls work through these delegates: commands from the command manager and
            // ACL payloads from the communication manager's send queue.
            _senderThread = new SenderThread(Device, _closeDownEvent, communicationManager, perfCounterHelper, deviceIoWrapper)
                            {
                                TryGetDataFromCommandQueue = TryGetFromCommandQueue,
                                TryGetDataFromDataQueue = TryGetFromDataQueue,
                                GetCommandOpcode = eventManager.GetRegisteredOpcodeText_Send,
                                CancellationToken = _cancellationToken
                            };

            // Must be computed after Device is assigned, since it queries the device's timeouts.
            _maxCloseDownWaitTime = GetMaxCloseDowntime(Device);
            Logger.Debug("MaxCloseDownWaitTime set to {0}", _maxCloseDownWaitTime);

            // Dispatch threads start before the sender; only the reader is left for StartReader.
            StartDispatchThreads();
            StartSender();
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Gets the number of free command buffers
        /// </summary>
        public int FreeCommandBuffers => _commandManager.FreeCommandBuffers;

        /// <summary>
        /// Gets the HCI events structure.
        /// Use it to register for events from the Device.
        /// </summary>
        public IHciEvents HciEvents { [DebuggerStepThrough] get; }

        /// <summary>
        /// Gets a value indicating whether the reader is running.
        /// </summary>
        public bool IsReaderRunning => _readerThread.IsRunning;
        #endregion

        private readonly CancellationToken _cancellationToken;
        private readonly ICommandManager _commandManager;
        private readonly IEventManager _eventManager;
        private readonly IHciEventSender _hciEventSender;
        private readonly ICommunicationManager _communicationManager;
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Passed as the timeout to the device's read and write timeout setters in
        /// GetMaxCloseDowntime, whose returned values are then used as the current timeouts.
        /// </summary>
        private static readonly TimeSpan ReadCurrentTimeoutValue = TimeSpan.FromTicks(- 1);

        private IL2CapReceiver _l2CapReceiver;
        private IEventInterceptor _eventInterceptor;
        private ISupportedCommands _supportedCommands;
        private bool _disposed;

        private readonly BlockingCollection<IncomingEvent> _dispatchEventCollection;
        private readonly BlockingCollection<IncomingData> _dispatchDataCollection;

        private readonly ReaderThread _readerThread;
        private readonly SenderThread _senderThread;

        /// <summary>
        /// Start and stop waits for the reader and sender threads are each capped at five seconds.
        /// </summary>
        private readonly TimeSpan _threadStartMaxWaitTime = TimeSpan.FromSeconds(5);
        private readonly TimeSpan _threadStopMaxWaitTime = TimeSpan.FromSeconds(5);
        private readonly TimeSpan _maxCloseDownWaitTime;

        /// <summary>
        /// Starts at one, the Communicator's own count. Each dispatch thread adds one while it runs
        /// and signals on exit, and Dispose removes the initial one. For example, with two dispatch
        /// threads running the count is 3; Dispose signals it to 2, and each exiting thread lowers
        /// it by one until the wait returns at 0.
        /// </summary>
        private readonly CountdownEvent _closeDownEvent = new CountdownEvent(1);

        public IDevice Device { get; private set; }

        /// <summary>
        /// Returns true at once if the reader is already running; otherwise returns whether it
        /// started within five seconds.
        /// </summary>
        public bool StartReader()
        {
            Logger.Debug("StartReader()");
            return IsReaderRunning || _readerThread.StartThreadWait(_threadStartMaxWaitTime);
        }

        /// <summary>
        /// Returns true when the reader was not running; a reader that fails to stop within five
        /// seconds is logged and reported as false.
        /// </summary>
        public bool StopReader()
        {
            Logger.Debug("StopReader()");
            var result = true;
            var sw = Stopwatch.StartNew();
            if (IsReaderRunning)
            {
                result = _readerThread.StopThreadWait(_threadStopMaxWaitTime);
                if (!result)
                {
                    Logger.Error("Error stopping ReaderThread");
                }
            }

            Logger.Debug("StopReader() - runtime: {0}ms", sw.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Whether the sender started within the wait time is not checked.
        /// </summary>
        private void StartSender()
        {
            Logger.Debug("StartSender()");
            if (!_senderThread.IsRunning)
            {
                _senderThread.StartThreadWait(_threadStartMaxWaitTime);
            }
        }

        public void ResetFreeCommandBuffers()
        {
            Logger.Debug("ResetFreeCommandBuffers()");
            _commandManager.ResetFreeCommandBuffers();
        }

        public void CancelCommand(CommandOpcode opcode, int connectionHandleValue, CommandResponseBase response)
        {
            _commandManager.CancelCommand(opcode, connectionHandleValue, response);
        }

        public void CancelAllCommandsForConnection(int connectionHandleValue, byte hciErrorCode)
        {
            _commandManager.CancelAllCommandsForConnection(connectionHandleValue, hciErrorCode);
        }

        /// <summary>
        /// Passes -1 as the connection handle for commands not bound to a connection. An
        /// unsupported opcode fails in CheckCommandsSupported before anything is queued.
        /// </summary>
        public async Task<SendResult<T>> SendCommandAsync<T>(CommandOpcode opcode,
                                                             byte[] data,
                                                             CancellationToken cancellationToken,
                                                             TimeSpan? timeout = null)
                where T : CommandResponseBase
        {
            CheckCommandsSupported(opcode);
            return await _commandManager.SendCommandAsync<T>(opcode, data, -1, cancellationToken, timeout, null).ConfigureAwait(false);
        }

        public async Task<SendResult<T>> SendCommandAsync<T>(CommandOpcode opcode,
                                                             byte[] data,
                                                             int connectionHandleValue,
                                                             CancellationToken cancellationToken,
                                                             TimeSpan? timeout = null,
                                                             string extraInfo = null)
                where T : CommandResponseBase
        {
            CheckCommandsSupported(opcode);
            return await _commandManager.SendCommandAsync<T>(opcode, data, connectionHandleValue, cancellationToken, timeout, extraInfo).ConfigureAwait(false);
        }

        /// <summary>
        /// Blocks the calling thread until a response arrives or the timeout expires. The command
        /// goes out through the sender thread, and the response comes back on the reader thread
        /// through SecurityCommandResponseReceived.
        /// </summary>
        public byte[] SendSecurityManagerCommand(byte[] command, TimeSpan timeout)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));

            lock (_securityCommandLock)
            {
                // Discards responses left over from earlier commands that timed out.
                while (_securityManagerCommandResponses.TryTake(out _))
                {
                }

                _senderThread.SendSecurityManagerCommand(command);
                // The first response queued after the send is taken as this command's answer.
                if (_securityManagerCommandResponses.TryTake(out var response, timeout))
                {
                    return response;
                }

                Logger.Error("Timeout waiting for SendSecurityManagerCommand response");
                // A response that arrives after this timeout stays in the queue until the drain at
                // the start of the next call discards it.
                throw new HciTimeoutException($"SendSecurityManagerCommand timeout (timeout: {timeout})");
            }
        }

        public PendingCommand PrepareSecondaryResponse(CommandOpcode commandOpcode, int connectionHandleValue)
        {
            return _commandManager.PrepareSecondaryResponse(commandOpcode, connectionHandleValue);
        }

        /// <summary>
        /// Only enqueues the payload; the sender thread transmits it later by pulling it through
        /// TryGetFromDataQueue. A customPduSize of -1 selects the communication manager's
        /// MaxDataPacketLength, and any other value is used as given, so a custom size of 27 yields
        /// a PDU size of 27.
        /// </summary>
        public void SendData(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            var pduSize = customPduSize == -1
                ? _communicationManager.MaxDataPacketLength
                : customPduSize;

            // The hex dump of the payload is built only when debug logging is enabled.
            if (Logger.IsDebugEnabled)
            {
                var pduSizeText = "PDU Size: " + pduSize + (customPduSize != -1 ? " (custom)" : string.Empty);
                Logger.Debug(
                    $"SendData(Connection Handle: {connectionHandle}, Data: {data.ToHexString()}, Ack: {(signalSendAckIl2CapEvent != null ? "Yes" : "No")}, {pduSizeText})");
            }

            var toSend = new DataToSend(pduSize, connectionHandle, data, signalSendAckIl2CapEvent, ownsEvent);

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"Enqueuing package to send: {toSend}");
            }

            _communicationManager.PutInSendQueue(toSend);
        }

        /// <summary>
        /// Queues exactly as SendData does and returns once the item is enqueued; awaiting the
        /// completed task adds no real asynchronous wait.
        /// </summary>
        public async Task SendDataAsync(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            
            var pduSize = customPduSize == -1
                ? _communicationManager.MaxDataPacketLength
                : customPduSize;

            if (Logger.IsDebugEnabled)
            {
                var pduSizeText = "PDU Size: " + pduSize + (customPduSize != -1 ? " (custom)" : string.Empty);
                Logger.Debug(
                    $"SendDataAsync(Connection Handle: {connectionHandle}, Data: {data.ToHexString()}, Ack: {(signalSendAckIl2CapEvent != null ? "Yes" : "No")}, {pduSizeText})");
            }

            var toSend = new DataToSend(pduSize, connectionHandle, data, signalSendAckIl2CapEvent, ownsEvent);

            Logger.Debug($"Enqueuing package to send: {toSend}");
            _communicationManager.PutInSendQueue(toSend);
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Until this is called, CheckCommandsSupported lets every opcode through; a later call
        /// replaces the set.
        /// </summary>
        public void SetSupportedCommands(ISupportedCommands supportedCommands)
        {
            _supportedCommands = supportedCommands ?? throw new ArgumentNullException(nameof(supportedCommands));
        }

        public void SetL2CapReceiver(IL2CapReceiver l2CapReceiver)
        {
            _l2CapReceiver = l2CapReceiver ?? throw new ArgumentNullException(nameof(l2CapReceiver));
        }

        private void CheckCommandsSupported(CommandOpcode opcode)
        {
            // Copying the field to a local keeps the null check and the lookup on the same
            // instance if SetSupportedCommands runs concurrently.
            var supportedCommands = _supportedCommands;
            if (supportedCommands != null)
            {
                if (!supportedCommands.IsCommandSupported(opcode))
                {
                    HciExceptionHelpers.LogThrowHciCommandException(Logger, nameof(CheckCommandsSupported), opcode, $"{nameof(CheckCommandsSupported)}: Command {{0}} not supported", opcode);
                }
            }
        }

        #region Send thread data queue stuff

        /// <summary>
        /// Called by the sender thread. It hands back only the byte array of the next queued
        /// DataToSend, and null means nothing is waiting.
        /// </summary>
        private byte[] TryGetFromDataQueue()
        {
            var dataToSend = _communicationManager.GetDataToSend();
            if (dataToSend != null)
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("TryGetFromDataQueue: Returning data to send: {0}", dataToSend.Data.DebugBufferToString());
                }
                return dataToSend.Data;
            }

            Logger.Trace("TryGetFromDataQueue: Returning *NO* data to send");
            return null;
        }

        #endregion

        #region Send thread command queue stuff

        private CommandToSend TryGetFromCommandQueue()
        {
            return _commandManager.GetCommandToSend();
        }
        #endregion

        #region Dispatcher Threads

        /// <summary>
        /// Both threads are background threads, so they do not keep the process alive on exit.
        /// </summary>
        private void StartDispatchThreads()
        {
            var dispatchEventTherad = new Thread(() => DispatchThread(_dispatchEventCollection, "Events", out _dispatchEventsRunning))
                                      {
                                          IsBackground = true
                                      };
            dispatchEventTherad.Start();

            var dispatchDataTherad = new Thread(() => DispatchThread(_dispatchDataCollection, "Data", out _dispatchDataRunning))
                                     {
                                         IsBackground = true
                                     };
            dispatchDataTherad.Start();
        }

        /// <summary>
        /// Runs one dispatch loop per collection. Items are handled strictly one at a time in queue
        /// order, because each DispatchAsync is waited on synchronously, so a slow handler delays
        /// every later item in the same collection. The loop ends when the token is cancelled or
        /// the collection is completed and empty.
        /// </summary>
        private void DispatchThread<T>(BlockingCollection<T> dispatchCollection, string name, out bool running) where T : IEventAndDataDispatch
        {
            var threadName = "Dispatch Thread - " + name;
            running = false;
            try
            {
                Thread.CurrentThread.Name = threadName;
                // The count is added before running is set, so the finally block signals only if
                // this thread actually added one.
                _closeDownEvent.SafeAddCount();
                running = true;

                var eventCount = 0L;
                var maxDispatchDuration = 0L;
                var sw = new Stopwatch();
                // The consuming enumerable blocks while the collection is empty and throws
                // OperationCanceledException once the token is cancelled.
                foreach (var dispatchEvent in dispatchCollection.GetConsumingEnumerable(_cancellationToken))
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    var currentEventNumber = Interlocked.Increment(ref eventCount);
                    try
                    {
                        sw.Restart();
                        // Failures in a single handler, including the AggregateException thrown by
                        // Wait, are caught per item so the loop moves on to the next item.
                        dispatchEvent.DispatchAsync(_cancellationToken).Wait(_cancellationToken);
                        var dispatchDuration = sw.ElapsedMilliseconds;
                        // Handlers that take longer than 1000 ms are logged as warnings.
                        if (dispatchDuration > 1000 && Logger.IsWarnEnabled)
                        {
                            Logger.Warn($"Dispatch '{name}' completed for event number {currentEventNumber} in {dispatchDuration}ms. Took longer than 1 sec!");
                        }
                        if (dispatchDuration > maxDispatchDuration)
                        {
                            maxDispatchDuration = dispatchDuration;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception, $"{threadName}: Error invoking dispatch '{name}' action - {exception.Message}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Debug($"{threadName}: Cancellation requested");
            }
            catch (ObjectDisposedException)
            {
                Logger.Debug($"{threadName}: Disposed (without cancellation)");
            }
            catch (ArgumentNullException)
            {
                Logger.Debug($"{threadName}: Throws ArgumentNullException (can happen at shutdown)");
            }
            catch (Exception exception)
            {
                Logger.Error(exception, $"{threadName}: Exception");
                // Rethrows with the original stack trace preserved, after the exception has been
                // logged.
                ExceptionDispatchInfo.Capture(exception).Throw();
                throw;
            }
            finally
            {
                // Keeps the countdown balanced: one signal for each count this thread added.
                if (running)
                {
                    SignalCloseDownEvent();
                    running = false;
                }
            }
        }

        /// <summary>
        /// A null result from the interceptor drops the event, so it never reaches the dispatch
        /// queue.
        /// </summary>
        private void DispatchIncomingEvent(IncomingEvent dispatchEvent)
        {
            var transformedToDispatchEvent = InterceptHciEvent(dispatchEvent);
            if (transformedToDispatchEvent != null)
            {
                _dispatchEventCollection.SafeAdd(transformedToDispatchEvent, _cancellationToken);
            }
            else
            {
                Logger.Debug($"HCI Event received override - event skipped: {dispatchEvent}");
            }
        }

        /// <summary>
        /// LE meta events are filtered by sub-event, taken from the first byte of Data, which
        /// therefore must not be empty. For example, Data starting with 0x02 is passed to
        /// AllowHciLeMetaEvent as sub-event 0x02 together with the full Data. All other events go
        /// to AllowHciEvent.
        /// </summary>
        private IncomingEvent InterceptHciEvent(IncomingEvent dispatchEvent)
        {
            if (EventInterceptor == null)
            {
                return dispatchEvent;
            }

            if (dispatchEvent.EventCode == HciEvent.LeMeta)
            {
                var subEventCode = (HciLeMetaEvent)dispatchEvent.Data[0];
                if (!EventInterceptor.AllowHciLeMetaEvent(subEventCode, dispatchEvent.Data))
                {
                    return null;
                }
                return dispatchEvent;
            }

            if (!EventInterceptor.AllowHciEvent(dispatchEvent.EventCode, dispatchEvent.Data))
            {
                return null;
            }

            return dispatchEvent;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DispatchIncomingData(IncomingData dispatchEvent)
        {
            _dispatchDataCollection.SafeAdd(dispatchEvent, _cancellationToken);
        }

        #endregion

        #region ReaderThread callbacks
        /// <summary>
        /// Runs on the reader thread and only logs and queues the event; handlers run later on the
        /// event dispatch thread.
        /// </summary>
        private void HciEventReceived(HciEvent eventCode, byte[] eventData, IncomingPacketInfo packetInfo, byte[] headerData)
        {
            // An event code of 0xff whose first data byte is 0xfe is logged at Trace instead of
            // Debug. For example, code 0xff with data [0xfe, ...] goes to Trace, while code 0xff
            // with data [0x01] stays at Debug.
            bool ieIsTraceCall = eventCode == (HciEvent)0xff && eventData.Length > 0 && eventData[0] == 0xfe;

            if (ieIsTraceCall ? Logger.IsTraceEnabled : Logger.IsDebugEnabled)
            {
                var whole = CommunicationPackagingHelpers.ReconstructPacketForLogging(HciPacketType.Event, headerData, eventData);
                var eventHex = CommunicationPackagingHelpers.GetEventCodeString(_eventManager, eventCode, whole);
                var level = ieIsTraceCall ? LogLevel.Trace : LogLevel.Debug;
                Logger.Log(level, "#HCICOM# #RECEIVE# HCI Event received. Event: {0} :\r\n   {1}", eventHex, whole.ToHexString());
            }

            // The event manager is the dispatcher that IncomingHciEvent calls when the item is
            // dispatched.
            DispatchIncomingEvent(new IncomingHciEvent(_eventManager, eventCode, eventData, packetInfo));
        }

        private void HciLeMetaEventReceived(HciLeMetaEvent subEventCode, byte[] eventData, IncomingPacketInfo packetInfo, byte[] headerData)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("#HCICOM# #RECEIVE# HCI LE Meta Event received. SubEvent: {0} :\r\n   {1}", subEventCode, CommunicationPackagingHelpers.ReconstructPacketForLogging(HciPacketType.Event, headerData, eventData).DebugBufferToString());
            }

            DispatchIncomingEvent(new IncomingHciLeMetaEvent(_eventManager, subEventCode, eventData, packetInfo));
        }

        private void L2CAPDataReceived(ConnectionHandle connectionHandle, byte[] data, AclPacketBoundaryFlags pbFlags, IncomingPacketInfo packetInfo, byte[] headerData)
        {
            if (Logger.IsDebugEnabled)
            {
                var whole = CommunicationPackagingHelpers.ReconstructPacketForLogging(HciPacketType.AclData, headerData, data);
                Logger.Debug("#HCICOM# #RECEIVE# L2CAP Data received. Connection Handle: {0}, PB-Flags: 0x{1:X} :\r\n   {2}", connectionHandle, pbFlags, whole.DebugBufferToString());
            }

            // Connection handle value 0 is routed to the echo-data path, which goes to the HCI
            // event sender; every other handle goes to the L2CAP receiver.
            if (connectionHandle.Value == 0)
            {
                DispatchIncomingData(new IncomingHCIEchoData(this, data, packetInfo));
            }
            else
            {
                DispatchIncomingData(new IncomingHCIChannelData(this, connectionHandle, pbFlags, data, packetInfo));
            }
        }

        /// <summary>
        /// Called on the data dispatch thread by IncomingHCIChannelData. The receiver is read once
        /// into a local, so it stays fixed for this call. The reader's packet sequence number is
        /// read when the item is dispatched, not when it was received.
        /// </summary>
        public async Task ProcessL2CAPDataAsync(byte[] data, ConnectionHandle connectionHandle, AclPacketBoundaryFlags pbFlags, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            Logger.Debug("ProcessL2CAPData ({0}): Data received. Connection Handle: {1}, PB: {2}, Data Length: {3} (without header)", packetInfo, connectionHandle, pbFlags, data == null ? "<null>" : data.Length.ToString());
            var l2CapReceiver = _l2CapReceiver;
            if (l2CapReceiver != null)
            {
                await l2CapReceiver.DispatchL2CAPDataAsync(connectionHandle, _readerThread.HciDataPacketSequenceNr, pbFlags, data, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // After Dispose clears the receiver, or before SetL2CapReceiver is called, data is
                // only logged and dropped.
                Logger.Debug("No receiver for L2CAP data for Connection Handle: {0}", connectionHandle);
            }
        }

        /// <summary>
        /// Called on the data dispatch thread for handle-0 data; the sequence number is read at
        /// dispatch time, as in ProcessL2CAPDataAsync.
        /// </summary>
        public async Task ProcessHCIEchoDataAsync(byte[] data, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            Logger.Debug("ProcessHCIEchoData ({0}): Data received. {1} bytes (without header)", packetInfo, data == null ? "<null>" : data.Length.ToString());
            await _hciEventSender.OnDataEchoEventReceivedAsync(data, _readerThread.HciDataPacketSequenceNr, packetInfo, cancellationToken).ConfigureAwait(false);
        }
        #endregion

        /// <summary>
        /// Takes the larger of the device's read and write timeouts and adds two seconds. For
        /// example, a 1 s read timeout and a 3 s write timeout give 5 s.
        /// </summary>
        private static TimeSpan GetMaxCloseDowntime(IDevice device)
        {
            var read = device.SetReadTimeout(ReadCurrentTimeoutValue);
            var write = device.SetWriteTimeout(ReadCurrentTimeoutValue);
            var comTimeout = (read > write) ? read : write;

            return TimeSpan.FromSeconds(2) + comTimeout;
        }

        private string GetRunningThreadsString()
        {
            var list = new List<string>();
            if (_senderThread.IsRunning)
            {
                list.Add("SENDER");
            }
            if (_readerThread.IsRunning)
            {
                list.Add("READER");
            }
            if (_dispatchDataRunning)
            {
                list.Add("DISPATCH-DATA");
            }
            if (_dispatchEventsRunning)
            {
                list.Add("DISPATCHER-EVENTS");
            }
            if (!list.Any())
            {
                list.Add("<none>");
            }

            return "Threads running: " + string.Join(", ", list);
        }

        private void SignalCloseDownEvent()
        {
            _closeDownEvent.SafeSignal();
        }

        /// <summary>
        /// Runs on the reader thread and feeds the queue that SendSecurityManagerCommand waits on.
        /// </summary>
        private void SecurityCommandResponseReceived(byte[] response, IncomingPacketInfo packetInfo)
        {
            _securityManagerCommandResponses.Add(response, _cancellationToken);
        }

        #region IDisposable pattern
        /// <summary>
        /// Stops inbound delivery first by clearing the L2CAP receiver and the event handlers and
        /// completing both queues, then cancels all threads and waits on the countdown. The
        /// countdown event and token source are disposed only if every thread signalled in time, so
        /// threads that are still running never touch disposed objects. A second call does nothing
        /// because of _disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Logger.Debug(string.Empty);
                Logger.Debug("=================== Disposing Communicator =================== ");
                Logger.Debug(string.Empty);

                _l2CapReceiver = null;
                HciEvents.ClearAll();
                _dispatchEventCollection.SafeCompleteAdding();
                _dispatchDataCollection.SafeCompleteAdding();

                Logger.Debug("Communicator signalling cancellation of threads");
                _cancellationTokenSource.SafeCancel();

                try
                {
                    // Removes the initial count of one, so the wait can succeed once every
                    // dispatch thread has signalled.
                    SignalCloseDownEvent();
                    if (_closeDownEvent.SafeWait(_maxCloseDownWaitTime))
                    {
                        _closeDownEvent.Dispose();
                        _cancellationTokenSource.Dispose();
                   }
                    else
                    {
                        var runningStates = GetRunningThreadsString();
                        Logger.Error("Error disposing Communicator - Some threads are still running! {0}", runningStates);
                    }

                    _dispatchEventCollection.Dispose();
                    _dispatchDataCollection.Dispose();
                }
                catch (Exception exception)
                {
                    // Any failure during the wait or the collection disposal is logged, and
                    // disposal still goes on to the event manager and the two threads.
                    Logger.Error(exception, "Exception in Communicator Dispose {0} ({1})", GetRunningThreadsString(), exception.Message);
                }

                Logger.Debug("Disposing objects");
                _eventManager.Dispose();
                _readerThread.Dispose();
                _senderThread.Dispose();
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }

    #region Helper classes

    #region Event Dispatch
    /// <summary>
    /// A queued HCI event. Subclasses set EventCode, and Data is public so InterceptHciEvent can
    /// inspect it.
    /// </summary>
    internal abstract class IncomingEvent : IEventAndDataDispatch
    {
        public abstract Task DispatchAsync(CancellationToken cancellationToken);

        public HciEvent EventCode { get; protected set; }

        public byte[] Data { get; }
        protected IncomingPacketInfo PacketInfo { get; }

        protected IHciEventDispatcher HciEventDispatcher { get; }

        protected IncomingEvent(IHciEventDispatcher hciEventDispatcher, byte[] data, IncomingPacketInfo packetInfo)
        {
            HciEventDispatcher = hciEventDispatcher;
            Data = data;
            PacketInfo = packetInfo;
        }
    }

    /// <summary>
    /// Sends a plain HCI event, by its event code, to the dispatcher's ProcessHCIEventAsync.
    /// </summary>
    internal class IncomingHciEvent : IncomingEvent
    {
        public IncomingHciEvent(IHciEventDispatcher hciEventDispatcher, HciEvent eventCode, byte[] data, IncomingPacketInfo packetInfo)
                : base(hciEventDispatcher, data, packetInfo)
        {
            EventCode = eventCode;
        }

        public override async Task DispatchAsync(CancellationToken cancellationToken)
        {
            await HciEventDispatcher.ProcessHCIEventAsync(EventCode, Data, PacketInfo, cancellationToken).ConfigureAwait(false);
        }

        public override string ToString()
        {
            return $"HciEvent: {EventCode}";
        }
    }

    /// <summary>
    /// Sets EventCode to LeMeta so InterceptHciEvent takes the sub-event path, and hands
    /// SubEventCode to ProcessHCILeMetaEventAsync.
    /// </summary>
    internal class IncomingHciLeMetaEvent : IncomingEvent
    {
        public HciLeMetaEvent SubEventCode { get; }

        public IncomingHciLeMetaEvent(IHciEventDispatcher hciEventDispatcher, HciLeMetaEvent subEventCode, byte[] data, IncomingPacketInfo packetInfo)
                : base(hciEventDispatcher, data, packetInfo)
        {
            EventCode = HciEvent.LeMeta;
            SubEventCode = subEventCode;
        }

        public override async Task DispatchAsync(CancellationToken cancellationToken)
        {
            await HciEventDispatcher.ProcessHCILeMetaEventAsync(SubEventCode, Data, PacketInfo, cancellationToken).ConfigureAwait(false);
        }

        public override string ToString()
        {
            return $"HcILeMetaEvent: {SubEventCode}";
        }
    }
    #endregion

    #region Data Dispatch
    /// <summary>
    /// A queued ACL data item; Communicator passes itself as the dispatcher.
    /// </summary>
    internal abstract class IncomingData : IEventAndDataDispatch
    {
        public abstract Task DispatchAsync(CancellationToken cancellationToken);

        protected IHciDataDispatcher HciDataDispatcher { get; }
        protected byte[] Data { get; }
        protected IncomingPacketInfo PacketInfo { get; }

        protected IncomingData(IHciDataDispatcher hciDataDispatcher, byte[] data, IncomingPacketInfo packetInfo)
        {
            HciDataDispatcher = hciDataDispatcher;
            Data = data;
            PacketInfo = packetInfo;
        }
    }

    /// <summary>
    /// Handle-0 data, forwarded to ProcessHCIEchoDataAsync.
    /// </summary>
    internal class IncomingHCIEchoData : IncomingData
    {
        public IncomingHCIEchoData(IHciDataDispatcher hciDataDispatcher, byte[] data, IncomingPacketInfo packetInfo)
                : base(hciDataDispatcher, data, packetInfo)
        { }

        public override async Task DispatchAsync(CancellationToken cancellationToken)
        {
            await HciDataDispatcher.ProcessHCIEchoDataAsync(Data, PacketInfo, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Data for a nonzero connection handle, forwarded with its boundary flags to
    /// ProcessL2CAPDataAsync.
    /// </summary>
    internal class IncomingHCIChannelData : IncomingData
    {
        readonly ConnectionHandle _connectionHandle;
        readonly AclPacketBoundaryFlags _pbFlags;

        public IncomingHCIChannelData(IHciDataDispatcher hciDataDispatcher, ConnectionHandle connectionHandle, AclPacketBoundaryFlags pbFlags, byte[] data, IncomingPacketInfo packetInfo)
                : base(hciDataDispatcher, data, packetInfo)
        {
            _connectionHandle = connectionHandle;
            _pbFlags = pbFlags;
        }

        public override async Task DispatchAsync(CancellationToken cancellationToken)
        {
            await HciDataDispatcher.ProcessL2CAPDataAsync(Data, _connectionHandle, _pbFlags, PacketInfo, cancellationToken).ConfigureAwait(false);
        }
    }
    #endregion

    #endregion

    /// <summary>
    /// Process-wide reader and writer thread priorities, both Normal until something sets them.
    /// </summary>
    public static class GlobalThreadSettings
    {
        static GlobalThreadSettings()
        {
            ReaderThreadPriority = ThreadPriority.Normal;
            WriterThreadPriority = ThreadPriority.Normal;
        }

        public static ThreadPriority ReaderThreadPriority
        { get; set; }

        public static ThreadPriority WriterThreadPriority
        { get; set; }
    }
}
