/*
 * Implements the server side of GATT on top of an ATT layer. Incoming ATT PDUs enter through Query
 * and are queued onto a dedicated GattServerThread. That thread calls QueryCallback, which runs
 * InternalQuery to dispatch on the opcode byte to a handler. Each handler looks up entries in the
 * handle-indexed table _handles, checks permissions, authentication, key size and robust-caching
 * state, and returns a response PDU that is sent back through the ATT layer. Indications are
 * serialized per connection: one may be outstanding, later ones are queued until a confirmation
 * arrives, and a timer raises OnAttTimeout when none does. InitAttLayer must be called before
 * traffic starts, and StartServer must be called after AddService so the table and database hash
 * are rebuilt from the service list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.GATT;
using Syvonor.GATT.Domain;
using Syvonor.GATT.Server;
using Syvonor.Domain;
using Syvonor.ATT;
using Syvonor.ATT.Exceptions;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.SMP;
using Syvonor.Logging;
using AttributePermissions = Syvonor.ATT.AttributePermissions;

namespace Syvonor.Communication.Base.GATT.Server
{
    /// <summary>
    /// The GATT server, processing the ATT requests of all client connections on a dedicated thread.
    /// </summary>
    public class GattServer : IGattServer, IDisposable, IGattServerInternal
    {
        /// <summary>
        /// Resolved through LogManager on every access rather than cached in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<GattServer>();

        // The IConnectionList holds the list of device connections along with protocol specific sub data.
        private readonly IConnectionList _connectionList;

        // The provider of all the attributes, their type, their access credential and their value. Null until the StartServer is called.
        private IAttributeAccess _attributeAccess;
        /// <summary>
        /// Holds prepared-write fragments per connection and per attribute handle. PrepareWrite
        /// appends to it, and ExecuteWrite replays it and then removes the connection's whole entry
        /// on every exit path.
        /// </summary>
        private readonly DictionaryPrepWriteDb _prepWriteDb;

        // All incoming ATT commands (acknowledged or unacknowledged) has bit 6 set in their opcode. Never set on responses.
        private const byte AttPDUCommandFlag = 0x40;

        // fast lookup table for handle
        private const int NotFound = 0x10000;              // GATT Entry not found
        /// <summary>
        /// Table indexed by attribute handle whose indexer yields null for unused handles, which
        /// every handler checks. It is first built without attribute access, replaced in
        /// StartServerCallback, and refilled by LoadDatabase.
        /// </summary>
        private DictionaryGattDb _handles;
        /// <summary>
        /// Static, so shared by every instance: the end of the handle range written into the
        /// Service Changed value.
        /// </summary>
        private static ushort _lastHandle = 0xffff;
        /// <summary>
        /// Static start of the handle range written into the Service Changed value; together with
        /// _lastHandle it covers handles 1 through 0xffff.
        /// </summary>
        private static ushort _userStartHandle = 1;
        /// <summary>
        /// Null until StartServerCallback computes it; ConnectedDeviceCallback and the
        /// robust-caching checks compare it with, or store it as, the hash remembered for each
        /// client.
        /// </summary>
        private DatabaseHash _databaseHash;
        /// <summary>
        /// Created in SetupDefaultDatabase and passed to IAttributeAccess.ServiceChanged on every
        /// connect and on every server start.
        /// </summary>
        private Characteristic _serviceChangedCharacteristic;
        /// <summary>
        /// Its value stays 16 zero bytes until StartServerCallback copies the computed database
        /// hash into it.
        /// </summary>
        private Characteristic _databaseHashCharacteristic;

        // Default Name and Appearances
        private const string DefaultName = "NoahLINK Wireless";
        private const ushort DefaultAppearance = 0x0000;                // Unknown

        // This is the thread that puts all event,timer etc. into internal queue for thread-safe operation and routes them correct function in the State-Machine
        private GattServerThread _connectionServerThread;
        // Reference to the ATT layer
        private IAttLayer _attLayer;

        /// <summary>
        /// Logical list of services, starting with the GAP and GATT services added in the
        /// constructor. AddService and RemoveService change only this list; clients see the change
        /// after the next StartServer rebuilds _handles.
        /// </summary>
        private readonly List<IService> _serverListOfServices;

        // Command Timers for each ConnectionHandle
        private CommandTimers _commandTimers;

        // Indication event queues and locks for each ConnectionHandle
        private readonly ConcurrentDictionary<ConnectionHandle, ConcurrentQueue<SendIndicationEvent>> _indicationEventQueues;
        /// <summary>
        /// One SemaphoreSlim(1, 1) per connection, created on first use. It guards the
        /// check-and-set of IConnectionEx.IndicationPending together with the queue in
        /// _indicationEventQueues.
        /// </summary>
        private readonly ConcurrentDictionary<ConnectionHandle, SemaphoreSlim> _indicationLocks;
        /// <summary>
        /// Raised from AttTimeoutCallback when no Handle Value Confirmation arrives within
        /// _attTimeout after an indication.
        /// </summary>
        public event EventHandler<AttTimeoutEventArgs> OnAttTimeout;
        /// <summary>
        /// Per-indication confirmation timeout, armed in SendIndicationCallback for each indication
        /// sent.
        /// </summary>
        private TimeSpan _attTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionList">The known list of connections.</param>
        public GattServer(IConnectionList connectionList)
        {
            // Validated first, because the connection list is used by every request handler and by
            // the indication code.
            _connectionList = connectionList ?? throw new ArgumentNullException(nameof(connectionList));

            Logger.Debug("GattServer Initializing (name: \"{0}\", appearance: {1})", DefaultName, DefaultAppearance);
            // The prepared-write store must exist before the thread starts, since PrepareWrite may
            // run as soon as queries arrive.
            _prepWriteDb = new DictionaryPrepWriteDb();
            _serverListOfServices = new List<IService>();
            // Must run before DictionaryGattDb.Create so the initial table already contains the
            // GAP and GATT services; the null attribute access gives entries without application
            // callbacks until StartServer.
            SetupDefaultDatabase();
            _handles = DictionaryGattDb.Create(_serverListOfServices, null);

            // Builds the Service Changed value as start handle followed by end handle. With
            // BitConverter on a little-endian host this gives the four bytes 01 00 FF FF, the
            // affected range being every handle.
            byte[] a = BitConverter.GetBytes(_userStartHandle);
            byte[] b = BitConverter.GetBytes(_lastHandle);
            _serviceChangedCharacteristic.SetValue(a.Concat(b).ToArray());

            // Timers must exist before any indication is sent, because SendIndicationCallback and
            // HandleValueConfirmation use them unconditionally.
            _commandTimers = new CommandTimers();
            _indicationEventQueues = new ConcurrentDictionary<ConnectionHandle, ConcurrentQueue<SendIndicationEvent>>();
            _indicationLocks = new ConcurrentDictionary<ConnectionHandle, SemaphoreSlim>();

            // Create and start an internal thread dedicated to the GATT server functionality
            _connectionServerThread = new GattServerThread(QueryCallback);
            // From here on, queued ATT requests come back through QueryCallback on the server
            // thread, so every field used by the handlers is initialized above this line.
            _connectionServerThread.StartThreadWait();

            // Guarded because DumpGattServer walks the whole handle table to build its string.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Internal GATT Database:\n{0}", DumpGattServer());
            }
        }

        /// <summary>
        /// Runs on the server thread, passed through GattServerThread.OnDeviceConnected. It needs
        /// both _attLayer and _attributeAccess to be set. It enables ATT input for the link and
        /// then sets the client's change-aware state from the hash stored for it: a matching hash
        /// makes it aware and a different one unaware. With no stored hash, a client that is not
        /// bonded becomes aware and gets the current hash, while a bonded one is left unchanged.
        /// </summary>
        private void ConnectedDeviceCallback(ConnectionHandle connectionHandle, bool bonded)
        {
            _attLayer.ActivateAttInput(connectionHandle);

            // Reads the database hash that the attribute access remembers for this peer; null
            // means none is stored.
            _attributeAccess.ReadDatabaseHash(connectionHandle, out DatabaseHash databaseHash);

            if (databaseHash != null)
            {
                // A bonded client whose stored hash matches the current one has a valid cache and
                // may use it without rediscovery.
                if (databaseHash.Equals(_databaseHash))
                {
                    _attributeAccess.WriteClientChangeAware(connectionHandle, ClientChangeAwareOptions.ChangeAware);
                }
                else
                {
                    _attributeAccess.WriteClientChangeAware(connectionHandle, ClientChangeAwareOptions.ChangeUnaware);
                }
            }
            else
            {
                // A bonded client with no stored hash gets no state written here, so whatever
                // ReadClientChangeAware later reports for it stays in effect.
                if (!bonded)
                {
                    _attributeAccess.WriteClientChangeAware(connectionHandle, ClientChangeAwareOptions.ChangeAware);
                    _attributeAccess.WriteDatabaseHash(connectionHandle, _databaseHash);
                }
            }

            // Reported on every connection, whatever the awareness decision above was.
            _attributeAccess.ServiceChanged(_serviceChangedCharacteristic);
            return;
        }

        /// <summary>
        /// The method is called at a new connection.
        /// </summary>
        public void OnDeviceConnected(ConnectionHandle connectionHandle, bool bonded)
        {
            // Only forwards to the server thread, so the connect handling is ordered with queued
            // queries for the same link.
            GetGattServerThread().OnDeviceConnected(connectionHandle, bonded, ConnectedDeviceCallback);
        }

        /// <summary>
        /// Runs on the caller's thread before the disconnect is queued: queued indications are
        /// dropped and ATT input is disabled first, so nothing more is sent on the dead link.
        /// </summary>
        public void OnDeviceDisconnected(ConnectionHandle connectionHandle)
        {
            // cancel any pending indication sequence for this connection when the connection closed
            InvalidateSendIndicationQueue(connectionHandle);
            // Removing the timers stops a late AttTimeoutCallback for this handle; the null check
            // covers calls after Dispose has cleared _commandTimers.
            _commandTimers?.RemoveConnectionTimers(connectionHandle);

            GetGattServerThread().OnDeviceDisconnected(connectionHandle);
        }

        /// <summary>
        /// Handle indication confirmation.
        /// </summary>
        /// <param name="request">The confirmation ATT packet.</param>
        /// <param name="connection">The client connection.</param>
        /// <param name="connectionHandle">Passed to ATT API callback (used for tracking service registrations).</param>
        private void HandleValueConfirmation(byte[] request, IConnection connection, ConnectionHandle connectionHandle)
        {
            // check if we have a timer for this ConnectionHandle.
            bool timerFound = _commandTimers.RemoveTimer(connectionHandle, out CommandTimers.CommandTimer timer);

            // continue sending any queued indications
            SendNextQueuedIndication(connectionHandle);

            // We didn't find a timer, so we don't need to call back
            if (!timerFound)
            {
                // A confirmation with no matching timer still advanced the queue above, but there
                // is no callback to invoke.
                return;
            }

            //call the indication confirmed callback 
            (timer.Args as IndicationConfirmedCallback)?.Invoke(connectionHandle);
        }

        /// <summary>
        /// Called by CommandTimers when an indication's timer expires unconfirmed. The queue is
        /// invalidated first, so no further indication goes out on that link, and then subscribers
        /// are notified with InvokeMethod.InParallelAsync.
        /// </summary>
        private void AttTimeoutCallback(ConnectionHandle connectionHandle)
        {
            // cancel any pending indication sequence for the timeouted connection
            InvalidateSendIndicationQueue(connectionHandle);

            EventHelpers.InvokeUserEvent(this, nameof(OnAttTimeout), OnAttTimeout, new AttTimeoutEventArgs(connectionHandle), InvokeMethod.InParallelAsync);
        }

        /// <summary>
        /// Shared by disconnect and timeout handling. It turns off ATT input, discards queued
        /// indications and clears the pending flag so a later SendIndication is not held up by an
        /// indication that will never be confirmed.
        /// </summary>
        private void InvalidateSendIndicationQueue(ConnectionHandle connectionHandle)
        {
            _attLayer.DeactivateAttInput(connectionHandle);

            Logger.Debug("InvalidateSendIndicationQueue: Invalidating send indication queue");

            // After removal, SendNextQueuedIndication finds no queue and stops, while the next
            // SendIndication creates a fresh empty queue through GetOrAdd.
            _indicationEventQueues.TryRemove(connectionHandle, out var _);
            // TryGetConnection may return null for a link already removed from the list; the
            // pending flag is only cleared when the connection still exists.
            IConnectionEx connection = (IConnectionEx)_connectionList.TryGetConnection(connectionHandle);
            if (connection != null)
            {
                connection.IndicationPending = false;
            }
        }

        /// <summary>
        /// Invoked by the server thread with an already packed indication PDU. The PDU is sent
        /// fire-and-forget, then a timer is armed whose argument is the caller's callback, so
        /// HandleValueConfirmation can find and invoke it and AttTimeoutCallback fires if no
        /// confirmation arrives.
        /// </summary>
        private void SendIndicationCallback(ConnectionHandle connectionHandle, byte[] data, IndicationConfirmedCallback cb)
        {
            _attLayer.SendAttCommandNoResponse(connectionHandle, data);

            // start a timer for this ConnectionHandle; when the timer expires and we haven't gotten an indication confirmation, we call the 'cb' callback.
            _commandTimers.AddTimer(connectionHandle, _attTimeout, AttTimeoutCallback, cb);
        }

        /// <summary>
        /// Send an indication as a response to a previous ATT indication request. When the remote end responds, the exchange completes
        /// and the indication confirmed callback will be called.
        /// </summary>
        /// <param name="connectionHandle">The remote ATT server.</param>
        /// <param name="characteristic">The characteristic whose value is indicated.</param>
        /// <param name="cb">The indication confirmed callback.></param>
        /// <remarks>Use asynchronous call and process in confirmation callback.</remarks>
        public void SendIndication(ConnectionHandle connectionHandle, ICharacteristic characteristic, IndicationConfirmedCallback cb)
        {
            // The characteristic is checked before its value is read; its ValueHandle also becomes
            // the handle in the packed PDU.
            if (characteristic == null)
            {
                throw new ArgumentNullException(nameof(characteristic));
            }

            // The value is captured now, so an indication that is queued later carries this
            // snapshot, not a later value.
            byte[] data = characteristic.GetValue();
            IConnection connection = _connectionList.GetConnection(connectionHandle);
            IAttController attController = connection.GetController<IAttController>();

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // The 3 bytes are the opcode plus the 2-byte handle. With an MTU of 23, for example,
            // at most 20 value bytes fit, and 21 throws ArgumentException.
            if (data.Length > attController.MtuSize - 3)
            {
                throw new ArgumentException(nameof(data));
            }

            // Packed before the lock is taken, so the critical section below only decides whether
            // to send now or to queue.
            byte[] packet = AttProtocolPacking.PackIndicationRequest(characteristic.ValueHandle, data);

            // Get connection (to check if indication is pending)
            IConnectionEx connectionEx = (IConnectionEx)connection;

            // Throws when the connection's ATT layer is marked invalidated, before anything is
            // queued for it.
            if (connectionEx.AttInvalidated)
            {
                throw new AttException($"ATT layer invalidated for the connection handle = {connection}.");
            }

            // Get event queue (locked for SendIndication only) for connection handle
            ConcurrentQueue<SendIndicationEvent> eventQueue = _indicationEventQueues.GetOrAdd(connectionHandle, new ConcurrentQueue<SendIndicationEvent>());

            // Get lock (only locked for SendIndication) for connection handle
            SemaphoreSlim sendLock = _indicationLocks.GetOrAdd(connectionHandle, new SemaphoreSlim(1, 1));

            // The lock makes reading and setting IndicationPending atomic with the enqueue.
            // Without it, two callers could both see false and send two unconfirmed indications.
            // SendNextQueuedIndication takes the same lock.
            try
            {
                // lock
                sendLock.Wait();

                // Check indication pending
                if (connectionEx.IndicationPending)
                {
                    // Handle pending indication (equeue indication event)
                    Logger.Debug($"SendIndication: Indication pending. Equeuing an indication for the connection handle = {connectionHandle}.");

                    // The queued event keeps SendIndicationCallback and the caller's callback, so
                    // SendNextQueuedIndication can send it later exactly as a direct send would.
                    eventQueue.Enqueue(new SendIndicationEvent(connectionHandle, packet, SendIndicationCallback, cb));
                    return;
                }
                else
                {
                    //No indication pending. Continue (send it)
                    Logger.Debug($"SendIndication: No indication pending. Sending an indication for the connection handle = {connectionHandle}.");

                    // Start sending a new indication - (only) set indication pending to true
                    connectionEx.IndicationPending = true;

                    // Send (give away)
                    GetGattServerThread().SendIndication(connectionHandle, packet, SendIndicationCallback, cb);
                }
            }
            finally
            {
                // Released on every path, including the early return after queuing.
                sendLock.SafeRelease(); // Release indication lock for connection handle 
            }
        }

        /// <summary>
        /// Send the next queued indication for the connection handle.
        /// </summary>
        /// <param name="connectionHandle">The connection handle.</param>
        private void SendNextQueuedIndication(ConnectionHandle connectionHandle)
        {
            // Get lock (only locked for SendIndication) for connection handle
            SemaphoreSlim sendLock = _indicationLocks.GetOrAdd(connectionHandle, new SemaphoreSlim(1, 1));

            // Runs for every Handle Value Confirmation, under the same per-connection lock as
            // SendIndication. It clears the pending flag and, if an event is queued, sets the flag
            // again and hands that event to the server thread.
            try
            {
                // GetConnection here assumes the link still exists; it is reached from
                // InternalQuery only after the connection lookup there succeeded.
                sendLock.Wait();

                // Get connection
                IConnectionEx connection = (IConnectionEx)_connectionList.GetConnection(connectionHandle);

                // Set no indication pending (next indication is queued)
                connection.IndicationPending = false;

                // Get event queue (locked for SendIndication only) for connection handle
                _indicationEventQueues.TryGetValue(connectionHandle, out ConcurrentQueue<SendIndicationEvent> eventQueue);

                // A missing queue means InvalidateSendIndicationQueue ran after the last send; the
                // pending flag stays false, so the next SendIndication sends directly.
                if (eventQueue == null)
                {
                    // (We are invalidated, because we get called)
                    Logger.Debug($"SendNextQueuedIndication: Indication event queue invalidated for the connection handle = {connectionHandle}.");
                    return;
                }

                eventQueue.TryDequeue(out SendIndicationEvent nextEvent);

                // An empty queue leaves IndicationPending false, so the next SendIndication call
                // sends immediately instead of queuing.
                if (nextEvent == null)
                {
                    // No more SendIndicationEvents in queue
                    Logger.Debug($"SendNextQueuedIndication: No more SendIndicationEvent for the connection handle = {connectionHandle}.");
                    return;
                }

                // Start sending a new indication - (only) set indication pending to true
                connection.IndicationPending = true;

                // Uses the GattServerThread overload that takes the stored event, whose callback
                // arms a new confirmation timer.
                GetGattServerThread().SendIndication(nextEvent);
            }
            finally
            {
                sendLock.SafeRelease(); // Release indication lock for connection handle 
            }
        }

        /// <summary>
        /// Send a notification as a response to a previous ATT read request. When the remote end responds, the exchange completes
        /// and the notification sent callback will be called.
        /// </summary>
        /// <param name="connectionHandle">The remote ATT server.</param>
        /// <param name="characteristic">The characteristic whose value is notified.</param>
        /// <param name="cb">The notification sent callback.></param>
        /// <remarks>Use asynchronous call and process in transmitted callback.</remarks>
        public void SendNotification(ConnectionHandle connectionHandle, ICharacteristic characteristic, NotificationSentCallback cb)
        {
            // Checked before ValueHandle and GetValue are read from the characteristic.
            if (characteristic == null)
            {
                throw new ArgumentNullException(nameof(characteristic));
            }

            // The value is read at call time and handed to the handle-based overload, which
            // validates and packs it.
            SendNotification(connectionHandle, characteristic.ValueHandle, characteristic.GetValue(), cb);
        }

        /// <summary>
        /// Send a notification as a response to a previous ATT read request. When the remote end responds, the exchange completes
        /// and the notification sent callback will be called.
        /// </summary>
        /// <param name="connectionHandle">The remote ATT server.</param>
        /// <param name="attributeHandle">The attribute handle of either attribute value or include definition attribute.</param>
        /// <param name="data">The data to send.</param>
        /// <param name="cb">The notification sent callback.></param>
        /// <remarks>Use asynchronous call and process in transmitted callback.</remarks>
        public void SendNotification(ConnectionHandle connectionHandle, AttributeHandle attributeHandle, byte[] data, NotificationSentCallback cb)
        {
            // The connection is looked up before data is checked, so an unknown handle fails
            // first.
            IAttController attController = _connectionList.GetConnection(connectionHandle).GetController<IAttController>();

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Same 3-byte header rule as for indications: MTU 23 allows up to 20 value bytes.
            if (data.Length > attController.MtuSize - 3)
            {
                throw new ArgumentException(nameof(data));
            }

            byte[] packet = AttProtocolPacking.PackNotificationRequest(attributeHandle, data);

            // Notifications need no confirmation, so unlike indications there is no pending flag,
            // no queue and no timer; the thread sends the packet through SendAttCommandNoResponse.
            GetGattServerThread().SendNotification(connectionHandle, packet, _attLayer.SendAttCommandNoResponse, cb);
        }

        /// <summary>
        /// Send multiple notifications as a response to one or more previous ATT read requests. When the remote end responds, the exchange completes
        /// and the notification sent callback will be called.
        /// </summary>
        /// <param name="connectionHandle">The remote ATT server.</param>
        /// <param name="characteristics">The list of characteristics to send.</param>
        /// <param name="cb">The notification sent callback.></param>
        /// <remarks>Use asynchronous call and process in transmitted callback.</remarks>
        public void SendMultipleNotification(ConnectionHandle connectionHandle, IEnumerable<ICharacteristic> characteristics, NotificationSentCallback cb)
        {
            if (characteristics == null)
            {
                throw new ArgumentNullException(nameof(characteristics));
            }

            // Count() enumerates the sequence; fewer than two characteristics are rejected with
            // ArgumentException.
            if (characteristics.Count() < 2)
            {
                throw new ArgumentException("Needs to specify at least 2 characteristics.");
            }

            IAttController attController = _connectionList.GetConnection(connectionHandle).GetController<IAttController>();
            // Select is lazy, so this sequence is enumerated again by Sum and by the foreach
            // below, and each enumeration calls GetValue on every characteristic.
            IEnumerable<Tuple<AttributeHandle, byte[]>> list = characteristics.Select(c => new Tuple<AttributeHandle, byte[]>(c.ValueHandle, c.GetValue()));

            // Counts 4 bytes of overhead per value besides the value itself, plus 1 opcode byte
            // taken off the MTU. With an MTU of 23 and two 5-byte values: (5+4)+(5+4)=18, which is
            // at most 22, so it passes.
            if (list.Sum(t => t.Item2.Length + 4) > attController.MtuSize - 1)
            {
                throw new ArgumentException(nameof(list));
            }

            // Collects the opcode byte followed by one packed handle-value pair per
            // characteristic, in enumeration order.
            List<byte[]> tmp;

            (tmp = new List<byte[]>()).Add(new byte[] { (byte)RequestCommandOpcode.MultipleHandleValueNotification });

            foreach (Tuple<AttributeHandle, byte[]> t in list)
            {
                tmp.Add(AttProtocolPacking.PackHandleValuePair(t.Item1, t.Item2));
            }

            // Joins the opcode and all pairs into the single PDU that the server thread sends.
            byte[] packet = PackingHelpers.Combine(tmp);

            GetGattServerThread().SendNotification(connectionHandle, packet, _attLayer.SendAttCommandNoResponse, cb);
        }

        /// <summary>
        /// Adds a service's value to the service database, available for access from the client.
        /// </summary>
        /// <param name="service">The service definition.</param>
        public void AddService(IService service)
        {
            // Only changes the logical list; the handle table and database hash change at the next
            // StartServer.
            _serverListOfServices.Add(service);
        }

        /// <summary>
        /// Remove a service value from the service database, stopping its access from clients.
        /// </summary>
        /// <param name="service">The service definition.</param>
        public void RemoveService(IService service)
        {
            // Like AddService, this takes effect in the handle table only after StartServer
            // rebuilds it.
            _serverListOfServices.Remove(service);
        }

        /// <summary>
        /// Runs on the server thread, posted by StartServer. It rebuilds the table from the current
        /// service list with the application's attribute access, recomputes the database hash,
        /// publishes it in the Database Hash characteristic, and notifies the attribute access of
        /// both the new hash and a service change.
        /// </summary>
        private void StartServerCallback()
        {
            // The internal database is replaced with a new version using attribute callbacks
            _handles = DictionaryGattDb.Create(_serverListOfServices, _attributeAccess);

            // Recalculate DatabaseHash
            _databaseHash = _handles.CalculateDatabaseHash();
            // Copies the freshly computed hash into the characteristic whose value was 16 zero
            // bytes until now.
            _databaseHashCharacteristic.SetValue(_databaseHash.Value);

            // Lets the attribute access react to the new hash; ConnectedDeviceCallback later
            // compares each client's stored hash against _databaseHash.
            _attributeAccess.DatabaseHashChanged(_databaseHash);
            _attributeAccess.ServiceChanged(_serviceChangedCharacteristic);
        }

        /// <summary>
        /// Starts the ATT server with the desired attribute access.
        /// </summary>
        /// <param name="attributeAccess">The attribute access for this server.</param>
        public void StartServer(IAttributeAccess attributeAccess)
        {
            // A null access is rejected, because the connect callback and the robust-caching
            // checks rely on it.
            if (attributeAccess == null)
            {
                throw new ArgumentNullException(nameof(attributeAccess));
            }

            // Stored before the start is posted, so StartServerCallback on the server thread
            // builds the table with this instance.
            _attributeAccess = attributeAccess;

            // The rebuild runs on the server thread, so it does not overlap with handlers reading
            // _handles there.
            GetGattServerThread().OnStartServer(StartServerCallback);
        }

        private GattServerThread GetGattServerThread()
        {
            return _connectionServerThread;
        }

        /// <summary>
        /// Loads an internal GATT database with attributes and callbacks.
        /// </summary>
        /// <param name="filename">The filename with the ATT definition.</param>
        public void LoadDatabase(StreamReader filename)
        {
            // The stream is checked before anything is logged or cleared.
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }

            ApiLoggingHelpers.LogApiCall(Logger, "#GATTSERVER# LoadDatabase(filename: '{0}')", filename);

            // Clears the existing table first, so handles missing from the stream end up empty.
            _handles.Clear();

            int count = 0;
            while (!filename.EndOfStream)
            {
                // Each line yields one entry and the handle it belongs to; a handle repeated later
                // in the stream overwrites the earlier entry, while count still counts both lines.
                GattEntry entry = GattEntry.FromString(filename.ReadLine(), out ushort handle);
                count++;
                _handles[handle] = entry;
            }

            // Runs on the caller's thread, not the server thread; a later StartServer rebuilds
            // _handles from the service list and replaces what was loaded here.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Internal GATT Database:\n{0}", DumpGattServer());
            }

            Logger.Debug("LoadDatabase : {0} entries loaded", count);
        }

        /// <summary>
        /// Setup the default database on an empty database.
        /// </summary>
        private void SetupDefaultDatabase()
        {
            // Setup GAP Service and a few characteristics

            var gapService = new Service(ServiceType.Primary, GattConsts.Uuids.GenericAccessProfileUuid);

            // The local name.
            var localName = new Characteristic(GattConsts.Uuids.DeviceNameUuid, CharProperties.Read, AttributePermissions.Read);
            // The device name is stored as UTF-8 bytes of the default name.
            localName.SetValue(Encoding.UTF8.GetBytes(DefaultName));
            gapService.AddCharacteristic(localName);

            // The appearance of the device.
            var appearance = new Characteristic(GattConsts.Uuids.AppearanceUuid, CharProperties.Read, AttributePermissions.Read);
            // BitConverter writes the 16-bit appearance as two bytes in the host's byte order.
            appearance.SetValue(BitConverter.GetBytes(DefaultAppearance));
            gapService.AddCharacteristic(appearance);

            // The client likes to read this before doing its service discovery.
            var centralAddressResolution = new Characteristic(GattConsts.Uuids.CentralAddressResolutionUuid, CharProperties.Read, AttributePermissions.Read);
            centralAddressResolution.SetValue(new[] { (byte)0x01 });
            gapService.AddCharacteristic(centralAddressResolution);

            // Setup GATT Service and a few characteristics

            var gattService = new Service(ServiceType.Primary, GattConsts.Uuids.GenericAttributeProfileUuid);

            // The Service Changed Indication!
            _serviceChangedCharacteristic = new Characteristic(GattConsts.Uuids.ServiceChangedUuid, CharProperties.Indicate, 0);

            byte[] a = BitConverter.GetBytes(_userStartHandle);
            byte[] b = BitConverter.GetBytes(_lastHandle);
            // The same four-byte value as in the constructor: start handle 1 and end handle
            // 0xffff.
            _serviceChangedCharacteristic.SetValue(a.Concat(b).ToArray());
            // This characteristic has the Indicate property and permissions 0.
            gattService.AddCharacteristic(_serviceChangedCharacteristic);

            // The Client Supported Feature
            var clientSupportedFeatures = new Characteristic(GattConsts.Uuids.ClientSupportedFeaturesUuid, CharProperties.Read | CharProperties.Write, AttributePermissions.Read | AttributePermissions.Write);
            // A one-byte value that clients may both read and write.
            clientSupportedFeatures.SetValue(new byte[1]);
            gattService.AddCharacteristic(clientSupportedFeatures);

            // The Database Hash
            _databaseHashCharacteristic = new Characteristic(GattConsts.Uuids.DatabaseHashUuid, CharProperties.Read, AttributePermissions.Read);
            // 16 zero bytes, the size of the 128-bit hash that StartServerCallback later stores.
            _databaseHashCharacteristic.SetValue(new byte[16]);
            gattService.AddCharacteristic(_databaseHashCharacteristic);

            // The Server Supported Features
            var serverSupportedFeatures = new Characteristic(GattConsts.Uuids.ServerSupportedFeaturesUuid, CharProperties.Read, AttributePermissions.Read);
            serverSupportedFeatures.SetValue(new byte[1]);
            gattService.AddCharacteristic(serverSupportedFeatures);

            // Add to logical list of services
            _serverListOfServices.Add(gapService);
            // GAP is added before GATT; AddService appends later services after these two.
            _serverListOfServices.Add(gattService);
        }
        #region Server functioning

        /// <summary>
        /// Generate a string dump of GATT server content.
        /// </summary>
        /// <returns>The string.</returns>
        private string DumpGattServer()
        {
            // Builds one line per existing entry as the handle in four digits, then the entry
            // text; entries after a primary service are indented with a tab, for example "[0001]
            // service" followed by "[0002]\t characteristic".
            StringBuilder sb = new StringBuilder();
            string padding = string.Empty;

            // Visits every index of the table, skipping empty handles below.
            for (int i = 0; i < _handles.Length; i++)
            {
                GattEntry current = _handles[i];

                if (current == null)
                {
                    continue;
                }

                bool isService = current.IsPrimaryServiceType();

                // The padding is cleared before a service line and set after it, so the service
                // itself is never indented but its following entries are.
                if (isService)
                {
                    padding = string.Empty;
                }

                sb.AppendLine($"[{i:0000}]{padding} {current}");

                if (isService)
                {
                    padding = "\t";
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Insert a request and return a GATT response.
        /// </summary>
        /// <param name="request">The ATT request.</param>
        /// <param name="connectionHandle">Passed to ATT API callback (used for tracking service registrations).</param>
        /// <returns>The GATT response.</returns>
        /// <exception cref="ArgumentNullException">The request is null.</exception>
        /// <exception cref="GattServerException">The connection handle is unknown.</exception>
        public QueryResponse InternalQuery(byte[] request, ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // A null request is a programming error and throws, unlike a malformed one, which gets
            // an ATT-level answer.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // An empty request, or one longer than the negotiated MTU, is reported as not handled;
            // QueryCallback then either ignores it or answers RequestNotSupported, depending on
            // the opcode's command bit.
            if (request.Length < 1 || request.Length > attMtuSize)
            {
                return QueryResponse.CreateNotHandled();
            }

            // An unknown handle throws GattServerException rather than answering with an ATT
            // error.
            IConnection connection = _connectionList.GetConnection(connectionHandle);
            if (connection == null)
            {
                string errorMessage = $"Query: Unknown Connection Handle: {connectionHandle}";
                Logger.Error(errorMessage);
                throw new GattServerException(errorMessage);
            }

            // Opcode values that match no case below fall through to the confirmation check and
            // then to CreateNotHandled.
            RequestCommandOpcode opcode = (RequestCommandOpcode)request[0];

            switch (opcode)
            {
                case RequestCommandOpcode.FindInformationRequest:
                    // Each request case wraps the handler's PDU, whether a normal response or an
                    // ATT error response, with QueryResponse.CreateResponse.
                    return QueryResponse.CreateResponse(FindInformation(opcode, request, connection, connectionHandle, attMtuSize));

                case RequestCommandOpcode.FindByTypeValueRequest:
                    return QueryResponse.CreateResponse(FindByTypeValue(opcode, request, connection, connectionHandle, attMtuSize));

                case RequestCommandOpcode.ReadByTypeRequest:
                    return QueryResponse.CreateResponse(ReadByType(opcode, request, connection, connectionHandle, false, attMtuSize));

                case RequestCommandOpcode.ReadRequest:
                    return QueryResponse.CreateResponse(Read(request, connection, connectionHandle, attMtuSize));

                case RequestCommandOpcode.ReadBlobRequest:
                    return QueryResponse.CreateResponse(ReadBlob(request, connection, connectionHandle, attMtuSize));

                case RequestCommandOpcode.ReadMultipleRequest:
                    return QueryResponse.CreateResponse(ReadMultiple(request, connection, connectionHandle, attMtuSize));

                case RequestCommandOpcode.ReadMultipleVariableRequest:
                    return QueryResponse.CreateResponse(ReadMultipleVariable(request, connection, connectionHandle, attMtuSize));

                case RequestCommandOpcode.WriteRequest:
                    return QueryResponse.CreateResponse(Write(request, connection, connectionHandle));

                case RequestCommandOpcode.PrepareWriteRequest:
                    return QueryResponse.CreateResponse(PrepareWrite(request, connection, connectionHandle));

                case RequestCommandOpcode.ExecuteWriteRequest:
                    return QueryResponse.CreateResponse(ExecuteWrite(request, connection, connectionHandle));

                // Write Command never answers, so even failures inside WriteCommand produce
                // CreateResponse(null).
                case RequestCommandOpcode.WriteCommand: // Special case: No response to this command!
                    WriteCommand(request, connection, connectionHandle);
                    return QueryResponse.CreateResponse(null);

                // Read By Group Type reuses the ReadByType loop; the true flag adds each group's
                // end handle to every record.
                case RequestCommandOpcode.ReadByGroupTypeRequest:   // Special case. Implemented by setting flag in other call
                    return QueryResponse.CreateResponse(ReadByType(opcode, request, connection, connectionHandle, true, attMtuSize));
            }

            // A Handle Value Confirmation carries a response-family opcode, so it is matched
            // separately after the request switch and likewise produces no reply.
            if (request[0] == (byte)ResponseOpcode.HandleValueConfirmation)
            {
                HandleValueConfirmation(request, connection, connectionHandle);
                return QueryResponse.CreateResponse(null);
            }

            // Anything else is left to QueryCallback to decide on.
            return QueryResponse.CreateNotHandled();
        }

        /// <summary>
        /// Serves both Read By Type and Read By Group Type. It walks existing entries from the
        /// start handle, and each entry with the requested type that passes the checks becomes a
        /// record of handle, optional group end handle and value, all records sharing one length
        /// byte. The loop ends on the end handle, a full MTU, a record of another length, or a
        /// failed check after at least one record.
        /// </summary>
        private byte[] ReadByType(RequestCommandOpcode opcode, byte[] request, IConnection connection, ConnectionHandle connectionHandle, bool readByGroupType, ushort attMtuSize)
        {
            // 7 bytes is opcode, two handles and a 16-bit UUID; 21 bytes is the same with a
            // 128-bit UUID. Any other length is InvalidPDU.
            if (request.Length != 7 && request.Length != 21)
            {
                return ReportError(opcode, AttErrorCode.InvalidPDU);
            }

            // BitConverter reads the little-endian ATT handle fields as expected on a
            // little-endian host; the int variables let GetNextEntry return NotFound (0x10000)
            // without overflow.
            int startHandle = BitConverter.ToUInt16(request, 1);

            int endHandle = BitConverter.ToUInt16(request, 3);

            // All bytes after the two handles form the UUID, so its size is 2 or 16 following the
            // length check above.
            Uuid uuid = Uuid.Create(request.Skip(5).ToArray());
            // Handle 0 is not a valid handle, and an inverted range is rejected the same way.
            if (startHandle == 0 || startHandle > endHandle)
            {
                return ReportError(opcode, (ushort)startHandle, AttErrorCode.InvalidHandle);
            }

            // Gives, for example, "ReadByGroupType" for the log line.
            string opcodeStr = opcode.ToString().Replace("Request", "");

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, "#GATTSERVER# {0}(startHandle: {1}, endHandle: {2}, UUID: '{3}')", opcodeStr, startHandle, endHandle, GetUuidString(uuid));
            }

            // A non-null result is a DatabaseOutOfSync error for a change-unaware client using
            // robust caching and is returned in place of data.
            byte[] result = CheckRobustCachingReadByType(connectionHandle, opcode, (ushort)startHandle, (ushort)endHandle, uuid);
            if (result != null)
            {
                return result;
            }

            // Keeps the original start handle for the AttributeNotFound error, since startHandle
            // itself advances while scanning.
            int handle = startHandle;
            startHandle = GetNextEntry(startHandle);

            // Group records carry an extra 2-byte end group handle after the attribute handle.
            int extraByteOffset = readByGroupType ? 2 : 0;
            // Zero until the first record fixes the common record length; after that, every record
            // must have the same length.
            byte packetSize = 0x00;
            // The response opcode is the request opcode plus one, for both Read By Type and Read
            // By Group Type.
            byte[] packet = new[] { (byte)(request[0] + 1) };

            // Space is checked before each record. With MTU 23 and 4-byte records, the packet
            // grows 1, 6, 10, 14, 18, 22, and then 22+4 exceeds 23, so five records are sent.
            while (startHandle <= endHandle && packet.Length + packetSize <= attMtuSize)
            {
                GattEntry curEntry = _handles[startHandle];

                // Entries of another type are skipped; GetNextEntry jumps over empty handles.
                if (curEntry.Type != uuid)
                {
                    startHandle = GetNextEntry(startHandle + 1);
                    continue;
                }

                AttErrorCode errorCode = CheckAuthentication(curEntry, connection);
                if (errorCode != AttErrorCode.NoError)
                {
                    // Once records are collected, a protected entry ends the response early
                    // instead of turning the whole reply into an error.
                    if (packet.Length > 1)
                    {
                        break;
                    }

                    Logger.Error($"GattServer-ReadByType: GATT entry requires authentication but connection is not bonded: {curEntry}");
                    // Only the first matching entry can turn the reply into an
                    // InsufficientAuthentication error.
                    return ReportError(opcode, (ushort)startHandle, AttErrorCode.InsufficientAuthentication);
                }

                // The key-size failure and a missing read permission share one branch, but a
                // key-size error takes precedence as the error code reported.
                errorCode = CheckKeySize(curEntry, connection);
                if (!curEntry.Permissions.ReadMask() || errorCode != AttErrorCode.NoError)
                {
                    if (packet.Length > 1)
                    {
                        break;
                    }

                    if (errorCode != AttErrorCode.NoError)
                    {
                        return ReportError(opcode, (ushort)startHandle, errorCode);
                    }

                    return ReportError(opcode, (ushort)startHandle, AttErrorCode.ReadNotPermitted);
                }

                // A value read failure returns an error even when records were already collected,
                // unlike the permission checks above.
                errorCode = curEntry.GetValue(connectionHandle, out byte[] value);
                if (errorCode != AttErrorCode.NoError)
                {
                    return ReportError(opcode, (ushort)startHandle, errorCode);
                }

                // 4 counts the opcode, length byte and 2-byte handle, plus 2 more for the group
                // end handle. MTU 23 allows 19 value bytes for Read By Type and 17 for Read By
                // Group Type; longer values are cut.
                if (value.Length > attMtuSize - 4 - extraByteOffset)
                {
                    value = value.Take(attMtuSize - 4 - extraByteOffset).ToArray();
                }

                if (packetSize == 0x00)
                {
                    // The length byte covers handle, optional end handle and value, for example
                    // 2+0+5=7 for a 5-byte value.
                    packetSize = (byte)(value.Length + 2 + extraByteOffset);
                    packet = packet.Concat(new[] { packetSize }).ToArray();
                }
                else if (value.Length + 2 + extraByteOffset != packetSize)
                {
                    // A record of a different length cannot share the length byte, so the response
                    // stops before it.
                    break;
                }

                // The attribute handle is written in host byte order, little-endian on a
                // little-endian host.
                packet = packet.Concat(BitConverter.GetBytes((ushort)startHandle)).ToArray();

                if (readByGroupType)
                {
                    // The entry's EndHandle is the last handle of the group this entry starts.
                    packet = packet.Concat(BitConverter.GetBytes(curEntry.EndHandle)).ToArray();
                }

                packet = packet.Concat(value).ToArray();

                // Continues from the next existing handle after the one just added.
                startHandle = GetNextEntry(startHandle + 1);
            }

            // Only the opcode means no matching entry was found in range.
            if (packet.Length == 1)
            {
                return ReportError(opcode, (ushort)handle, AttErrorCode.AttributeNotFound);
            }

            return packet;
        }

        /// <summary>
        /// Returns the handle and group end handle of every entry in range whose 16-bit type
        /// matches and whose whole value equals the requested bytes.
        /// </summary>
        private byte[] FindByTypeValue(RequestCommandOpcode opcode, byte[] request, IConnection connection,
            ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // 7 bytes is opcode, two handles and the 2-byte type; the value may be empty.
            if (request.Length < 7)
            {
                return ReportError(opcode, AttErrorCode.InvalidPDU);
            }

            int startHandle = BitConverter.ToUInt16(request, 1);

            int endHandle = BitConverter.ToUInt16(request, 3);

            // Only the 16-bit attribute type is taken; bytes 5 and 6.
            Uuid type = Uuid.Create(request.Skip(5).Take(2).ToArray());

            // The rest of the request is the value to match, compared byte for byte with each
            // entry's value.
            byte[] value = request.Skip(7).ToArray();

            // The first two value bytes interpreted as a UUID, used only in the log line below.
            Uuid queryValue = Uuid.Create(request.Skip(7).Take(2).ToArray());

            if (startHandle == 0 || startHandle > endHandle)
            {
                return ReportError(opcode, (ushort)startHandle, AttErrorCode.InvalidHandle);
            }

            // Robust caching is checked against the start handle before the range is scanned.
            byte[] result = CheckRobustCaching(connectionHandle, opcode, (ushort)startHandle);
            if (result != null)
            {
                return result;
            }

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, "#GATTSERVER# FindByTypeValue(startHandle: {0}, endHandle: {1}, Type: '{2}', Value: '{3}')", startHandle, endHandle, GetUuidString(type), GetUuidString(queryValue));
            }

            int handle = startHandle;
            startHandle = GetNextEntry(startHandle);

            byte[] packet = new[] { (byte)ResponseOpcode.FindByTypeValueResponse };

            // Each match adds 4 bytes, found handle plus group end handle. With MTU 23: 1 + 4*5 =
            // 21, and 25 would exceed it, so five matches fit.
            while (startHandle <= endHandle && packet.Length + 4 <= attMtuSize)
            {
                GattEntry curEntry = _handles[startHandle];

                if (curEntry.Type != type)
                {
                    startHandle = GetNextEntry(startHandle + 1);
                    continue;
                }

                // Any type-matching entry whose value cannot be read aborts the whole request with
                // that entry's error.
                AttErrorCode errorCode = curEntry.GetValue(connectionHandle, out byte[] entryValue);
                if (errorCode != AttErrorCode.NoError)
                {
                    return ReportError(opcode, (ushort)startHandle, errorCode);
                }

                if (!entryValue.SequenceEqual(value))
                {
                    startHandle = GetNextEntry(startHandle + 1);
                    continue;
                }

                // A match that cannot be read is reported as an error instead of being skipped.
                if (!curEntry.Permissions.ReadMask())
                {
                    return ReportError(opcode, (ushort)startHandle, AttErrorCode.ReadNotPermitted);
                }

                packet = packet.Concat(BitConverter.GetBytes((ushort)startHandle)).ToArray();
                // The group end handle lets the client know where the matched service ends.
                packet = packet.Concat(BitConverter.GetBytes(curEntry.EndHandle)).ToArray();

                startHandle = GetNextEntry(startHandle + 1);
            }

            if (packet.Length == 1)
            {
                return ReportError(opcode, (ushort)handle, AttErrorCode.AttributeNotFound);
            }

            return packet;
        }

        /// <summary>
        /// Lists handle-UUID pairs for every existing entry from the start handle, stopping at the
        /// end handle, a full MTU, or the first entry whose UUID size differs, so a response holds
        /// either only 16-bit or only 128-bit UUIDs.
        /// </summary>
        private byte[] FindInformation(RequestCommandOpcode opcode, byte[] request, IConnection connection, ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // Exactly opcode plus two handles.
            if (request.Length != 5)
            {
                return ReportError(opcode, AttErrorCode.InvalidPDU);
            }

            int startHandle = BitConverter.ToUInt16(request, 1);

            int endHandle = BitConverter.ToUInt16(request, 3);

            if (startHandle == 0 || startHandle > endHandle)
            {
                return ReportError(opcode, (ushort)startHandle, AttErrorCode.InvalidHandle);
            }

            // Robust caching is checked before the range is scanned.
            byte[] result = CheckRobustCaching(connectionHandle, opcode, (ushort)startHandle);
            if (result != null)
            {
                return result;
            }

            // GetNextEntry returns NotFound (0x10000) when no entry follows; that exceeds any
            // 16-bit end handle, so this branch also covers an empty tail.
            int unhandledEntry = GetNextEntry(startHandle);
            if (unhandledEntry > endHandle)
            {
                return ReportError(opcode, (ushort)startHandle, AttErrorCode.AttributeNotFound);
            }

            ApiLoggingHelpers.LogApiCall(Logger, $"#GATTSERVER# FindInformation(startHandle: {startHandle}, endHandle: {endHandle})");

            Uuid curType = _handles[unhandledEntry].Type;

            // Format 1 means 16-bit UUIDs (4-byte records) and format 2 means 128-bit UUIDs
            // (18-byte records). With MTU 23 and short UUIDs, 2 + 4*5 = 22 bytes hold five
            // records.
            byte responseType = curType.IsShort ? (byte)1 : (byte)2;
            int typeSize = curType.IsShort ? 4 : 18;
            bool typeFlag = curType.IsShort;
            byte[] packet = new[] { (byte)ResponseOpcode.FindInformationResponse, responseType };

            startHandle = unhandledEntry;

            // Stops when the next entry's UUID size differs from the first one's, because the
            // format byte applies to the whole response.
            while (packet.Length + typeSize <= attMtuSize && startHandle <= endHandle && typeFlag == curType.IsShort)
            {
                packet = packet.Concat(BitConverter.GetBytes((ushort)startHandle)).ToArray();
                packet = packet.Concat(curType.AsCanonicalBytes()).ToArray();

                startHandle = GetNextEntry(startHandle + 1);

                // Past the last entry, curType is not read; startHandle at 0x10000 exceeds
                // endHandle and ends the loop.
                if (startHandle != NotFound)
                {
                    curType = _handles[startHandle].Type;
                }
            }

            return packet;
        }

        /// <summary>
        /// Returns the full value of one attribute behind the opcode, cut to the MTU.
        /// </summary>
        private byte[] Read(byte[] request, IConnection connection, ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // Exactly opcode and one handle.
            if (request.Length != 3)
            {
                return ReportError(RequestCommandOpcode.ReadRequest, AttErrorCode.InvalidPDU);
            }

            ushort handle = BitConverter.ToUInt16(request, 1);

            // Robust caching is checked before even the handle's existence, so an out-of-sync
            // client gets DatabaseOutOfSync for any handle.
            byte[] result = CheckRobustCaching(connectionHandle, RequestCommandOpcode.ReadRequest, handle);
            if (result != null)
            {
                return result;
            }

            GattEntry curEntry = _handles[handle];

            if (curEntry == null)
            {
                return ReportError(RequestCommandOpcode.ReadRequest, handle, AttErrorCode.InvalidHandle);
            }

            // The checks run in order: read permission, authentication, key size, value; the first
            // failure decides the error code.
            if (!curEntry.Permissions.ReadMask())
            {
                Logger.Error($"GattServer-Read: GATT entry does not support Read: {curEntry}");
                return ReportError(RequestCommandOpcode.ReadRequest, handle, AttErrorCode.ReadNotPermitted);
            }

            AttErrorCode errorCode = CheckAuthentication(curEntry, connection);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error($"GattServer-Read: GATT entry requires authentication but connection is not bonded: {curEntry}");
                return ReportError(RequestCommandOpcode.ReadRequest, handle, AttErrorCode.InsufficientAuthentication);
            }

            // The length here is always 3, so this is always request[0] and is used only for
            // logging.
            int opcode = request.Length > 1 ? request[0] : -1;
            Logger.Debug($"Command {(RequestCommandOpcode)opcode}(handle: 0x{handle:X})");

            errorCode = CheckKeySize(curEntry, connection);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error($"GattServer-Read: Wrong key-size: {curEntry}");
                return ReportError(RequestCommandOpcode.ReadRequest, handle, errorCode);
            }

            ApiLoggingHelpers.LogApiCall(Logger, $"#GATTSERVER# Read(handle: {handle})");

            byte[] packet = new[] { (byte)ResponseOpcode.ReadResponse };

            errorCode = curEntry.GetValue(connectionHandle, out byte[] value);
            if (errorCode != AttErrorCode.NoError)
            {
                return ReportError(RequestCommandOpcode.ReadRequest, handle, errorCode);
            }

            // Values longer than MTU-1 are cut. With MTU 23, for example, 22 value bytes are sent
            // and the client must use Read Blob for the rest.
            packet = packet.Concat(value).ToArray();
            if (packet.Length > attMtuSize)
            {
                packet = packet.Take(attMtuSize).ToArray();
            }

            return packet;
        }

        /// <summary>
        /// Returns the value from a byte offset onward, behind the opcode and cut to the MTU, with
        /// the same check order as Read.
        /// </summary>
        private byte[] ReadBlob(byte[] request, IConnection connection, ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // Exactly opcode, handle and 2-byte offset.
            if (request.Length != 5)
            {
                return ReportError(RequestCommandOpcode.ReadBlobRequest, AttErrorCode.InvalidPDU);
            }

            ushort handle = BitConverter.ToUInt16(request, 1);

            ushort offset = BitConverter.ToUInt16(request, 3);

            byte[] result = CheckRobustCaching(connectionHandle, RequestCommandOpcode.ReadBlobRequest, handle);
            if (result != null)
            {
                return result;
            }

            GattEntry curEntry = _handles[handle];

            if (curEntry == null)
            {
                return ReportError(RequestCommandOpcode.ReadBlobRequest, handle, AttErrorCode.InvalidHandle);
            }

            if (!curEntry.Permissions.ReadMask())
            {
                Logger.Error($"GattServer-Read: GATT entry does not support Read: {curEntry}");
                return ReportError(RequestCommandOpcode.ReadBlobRequest, handle, AttErrorCode.ReadNotPermitted);
            }

            AttErrorCode errorCode = CheckAuthentication(curEntry, connection);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error($"GattServer-Read: GATT entry requires authentication but connection is not bonded: {curEntry}");
                return ReportError(RequestCommandOpcode.ReadBlobRequest, handle, AttErrorCode.InsufficientAuthentication);
            }

            int opcode = request.Length > 1 ? request[0] : -1;
            Logger.Debug($"Command {(RequestCommandOpcode)opcode}(handle: 0x{handle:X})");

            errorCode = CheckKeySize(curEntry, connection);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error($"GattServer-Read: Wrong key-size: {curEntry}");
                return ReportError(RequestCommandOpcode.ReadBlobRequest, handle, errorCode);
            }

            errorCode = curEntry.GetValue(connectionHandle, out byte[] value);
            if (errorCode != AttErrorCode.NoError)
            {
                return ReportError(RequestCommandOpcode.ReadBlobRequest, handle, errorCode);
            }

            // An offset equal to the value length is allowed and yields only the opcode. For a
            // 10-byte value, offset 10 gives an empty blob and offset 11 gives InvalidOffset.
            if (offset > value.Length)
            {
                Logger.Error($"GattServer-Read: Invalid offset: {curEntry}");
                return ReportError(RequestCommandOpcode.ReadBlobRequest, handle, AttErrorCode.InvalidOffset);
            }

            ApiLoggingHelpers.LogApiCall(Logger, $"#GATTSERVER# ReadBlob(handle: {handle} offset: {offset})");

            byte[] packet = new[] { (byte)ResponseOpcode.ReadBlobResponse };
            // Skips offset bytes. With a 50-byte value, offset 22 and MTU 23, bytes 22 through 43
            // are returned.
            packet = packet.Concat(value.Skip(offset)).ToArray();

            if (packet.Length > attMtuSize)
            {
                packet = packet.Take(attMtuSize).ToArray();
            }

            return packet;
        }

        /// <summary>
        /// Concatenates the values of two or more handles without length prefixes; the first
        /// failing handle turns the whole reply into an error for that handle.
        /// </summary>
        private byte[] ReadMultiple(byte[] request, IConnection connection, ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // Opcode plus at least two 2-byte handles gives at least 5 bytes, and the length must
            // be odd so it holds whole handles only.
            if (request.Length < 5 || request.Length % 2 == 0)
            {
                return ReportError(RequestCommandOpcode.ReadMultipleRequest, AttErrorCode.InvalidPDU);
            }

            int idx = 1;
            byte[] packet = new[] { (byte)ResponseOpcode.ReadMultipleResponse };

            while (idx < request.Length)
            {
                ushort handle = BitConverter.ToUInt16(request, idx);
                GattEntry curEntry = _handles[handle];
                idx += 2;

                if (curEntry == null)
                {
                    return ReportError(RequestCommandOpcode.ReadMultipleRequest, handle, AttErrorCode.InvalidHandle);
                }

                // Here robust caching is checked per handle, after the existence check.
                byte[] result = CheckRobustCaching(connectionHandle, RequestCommandOpcode.ReadMultipleRequest, handle);
                if (result != null)
                {
                    return result;
                }

                if (!curEntry.Permissions.ReadMask())
                {
                    Logger.Error($"GattServer-Read: GATT entry does not support Read: {curEntry}");
                    return ReportError(RequestCommandOpcode.ReadMultipleRequest, handle, AttErrorCode.ReadNotPermitted);
                }

                AttErrorCode errorCode = CheckAuthentication(curEntry, connection);
                if (errorCode != AttErrorCode.NoError)
                {
                    Logger.Error($"GattServer-Read: GATT entry requires authentication but connection is not bonded: {curEntry}");
                    return ReportError(RequestCommandOpcode.ReadMultipleRequest, handle, AttErrorCode.InsufficientAuthentication);
                }

                int opcode = request.Length > 1 ? request[0] : -1;
                Logger.Debug($"Command {(RequestCommandOpcode)opcode}(handle: 0x{handle:X})");

                errorCode = CheckKeySize(curEntry, connection);
                if (errorCode != AttErrorCode.NoError)
                {
                    Logger.Error($"GattServer-Read: Wrong key-size: {curEntry}");
                    return ReportError(RequestCommandOpcode.ReadMultipleRequest, handle, errorCode);
                }

                ApiLoggingHelpers.LogApiCall(Logger, $"#GATTSERVER# ReadMultiple(handle: {handle})");

                errorCode = curEntry.GetValue(connectionHandle, out byte[] value);
                if (errorCode != AttErrorCode.NoError)
                {
                    return ReportError(RequestCommandOpcode.ReadMultipleRequest, handle, errorCode);
                }

                // Once the MTU is reached the packet is cut, but later handles are still checked
                // and read, so a later failure can still replace the reply with an error.
                packet = packet.Concat(value).ToArray();
                if (packet.Length > attMtuSize)
                {
                    packet = packet.Take(attMtuSize).ToArray();
                }
            }

            return packet;
        }

        /// <summary>
        /// Like ReadMultiple, but each value is preceded by its 2-byte length, so the client can
        /// split values of different sizes.
        /// </summary>
        private byte[] ReadMultipleVariable(byte[] request, IConnection connection, ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // Same rule as ReadMultiple: at least two handles and an odd total length.
            if (request.Length < 5 || request.Length % 2 == 0)
            {
                return ReportError(RequestCommandOpcode.ReadMultipleVariableRequest, AttErrorCode.InvalidPDU);
            }

            int idx = 1;
            byte[] packet = new[] { (byte)ResponseOpcode.ReadMultipleVariableResponse };

            while (idx < request.Length)
            {
                ushort handle = BitConverter.ToUInt16(request, idx);
                GattEntry curEntry = _handles[handle];
                idx += 2;

                if (curEntry == null)
                {
                    return ReportError(RequestCommandOpcode.ReadMultipleVariableRequest, handle, AttErrorCode.InvalidHandle);
                }

                byte[] result = CheckRobustCaching(connectionHandle, RequestCommandOpcode.ReadMultipleVariableRequest, handle);
                if (result != null)
                {
                    return result;
                }

                if (!curEntry.Permissions.ReadMask())
                {
                    Logger.Error($"GattServer-Read: GATT entry does not support Read: {curEntry}");
                    return ReportError(RequestCommandOpcode.ReadMultipleVariableRequest, handle, AttErrorCode.ReadNotPermitted);
                }

                AttErrorCode errorCode = CheckAuthentication(curEntry, connection);
                if (errorCode != AttErrorCode.NoError)
                {
                    Logger.Error($"GattServer-Read: GATT entry requires authentication but connection is not bonded: {curEntry}");
                    return ReportError(RequestCommandOpcode.ReadMultipleVariableRequest, handle, AttErrorCode.InsufficientAuthentication);
                }

                int opcode = request.Length > 1 ? request[0] : -1;
                Logger.Debug($"Command {(RequestCommandOpcode)opcode}(handle: 0x{handle:X})");

                errorCode = CheckKeySize(curEntry, connection);
                if (errorCode != AttErrorCode.NoError)
                {
                    Logger.Error($"GattServer-Read: Wrong key-size: {curEntry}");
                    return ReportError(RequestCommandOpcode.ReadMultipleVariableRequest, handle, errorCode);
                }

                ApiLoggingHelpers.LogApiCall(Logger, $"#GATTSERVER# ReadMultipleVariable(handle: {handle})");

                // With no room for another length field, the value is not read, but the handle's
                // checks above still ran and could have returned an error.
                if (packet.Length + 2 > attMtuSize)
                {
                    continue;
                }

                errorCode = curEntry.GetValue(connectionHandle, out byte[] value);
                if (errorCode != AttErrorCode.NoError)
                {
                    return ReportError(RequestCommandOpcode.ReadMultipleVariableRequest, handle, errorCode);
                }

                // The length field holds the full value length even if the cut below removes some
                // of the value. For MTU 23 and a 30-byte value: 1+2+30=33 bytes become 23, and the
                // field still says 30.
                packet = packet.Concat(BitConverter.GetBytes((ushort)value.Length)).ToArray();
                packet = packet.Concat(value).ToArray();
                if (packet.Length > attMtuSize)
                {
                    packet = packet.Take(attMtuSize).ToArray();
                }
            }

            return packet;
        }

        /// <summary>
        /// Writes one attribute and answers with a bare Write Response, after robust caching,
        /// existence, write permission, security and length checks.
        /// </summary>
        private byte[] Write(byte[] request, IConnection connection, ConnectionHandle connectionHandle)
        {
            // Opcode plus handle is the minimum; a 3-byte request writes an empty value.
            if (request.Length < 3)
            {
                return ReportError(RequestCommandOpcode.WriteRequest, AttErrorCode.InvalidPDU);
            }

            ushort handle = BitConverter.ToUInt16(request, 1);

            byte[] result = CheckRobustCaching(connectionHandle, RequestCommandOpcode.WriteRequest, handle);
            if (result != null)
            {
                return result;
            }

            GattEntry curEntry = _handles[handle];
            if (curEntry == null)
            {
                return ReportError(RequestCommandOpcode.WriteRequest, handle, AttErrorCode.InvalidHandle);
            }

            if (!curEntry.Permissions.WriteMask())
            {
                Logger.Error($"GattServer-Write: GATT entry does not support Write: {curEntry}");
                return ReportError(RequestCommandOpcode.WriteRequest, handle, AttErrorCode.WriteNotPermitted);
            }

            // Null means both the authentication and the key-size checks passed; otherwise it is
            // the error PDU to return.
            byte[] error = WriteCommandsSecurityCheck("Write", connection, RequestCommandOpcode.WriteRequest, curEntry, handle);
            if (error != null)
            {
                return error;
            }

            byte[] value = request.Skip(3).ToArray();

            ApiLoggingHelpers.LogApiCall(Logger, "#GATTSERVER# Write(handle: {0}, Data: {1})", handle, value.ToHexString());
            // Fixed-size entries need exactly MaxValueSize bytes; other entries accept anything up
            // to MaxValueSize.
            if (curEntry.FixedSize)
            {
                if (value.Length != curEntry.MaxValueSize)
                {
                    return ReportError(RequestCommandOpcode.WriteRequest, handle, AttErrorCode.InvalidAttributeLength);
                }
            }
            else if (value.Length > curEntry.MaxValueSize)
            {
                return ReportError(RequestCommandOpcode.WriteRequest, handle, AttErrorCode.InvalidAttributeLength);
            }

            // The false flag marks a direct write, as opposed to a prepared fragment; an
            // application error code becomes the ATT error.
            AttErrorCode errorCode = curEntry.SetValue(connectionHandle, value, false);
            if (errorCode != AttErrorCode.NoError)
            {
                return ReportError(RequestCommandOpcode.WriteRequest, handle, errorCode);
            }

            return new[] { (byte)ResponseOpcode.WriteResponse };
        }

        /// <summary>
        /// Validates one fragment, lets the application check it with SetValue(..., true), queues
        /// it with its offset for ExecuteWrite, and echoes handle, offset and value back.
        /// </summary>
        private byte[] PrepareWrite(byte[] request, IConnection connection, ConnectionHandle connectionHandle)
        {
            // Opcode, handle and offset take 5 bytes; the value part may be empty.
            if (request.Length < 5)
            {
                return ReportError(RequestCommandOpcode.PrepareWriteRequest, AttErrorCode.InvalidPDU);
            }

            ushort handle = BitConverter.ToUInt16(request, 1);

            ushort offset = BitConverter.ToUInt16(request, 3);

            byte[] result = CheckRobustCaching(connectionHandle, RequestCommandOpcode.PrepareWriteRequest, handle);
            if (result != null)
            {
                return result;
            }

            GattEntry curEntry = _handles[handle];
            if (curEntry == null)
            {
                return ReportError(RequestCommandOpcode.PrepareWriteRequest, handle, AttErrorCode.InvalidHandle);
            }

            if (!curEntry.Permissions.WriteMask())
            {
                Logger.Error($"GattServer-Write: GATT entry does not support Write: {curEntry}");
                return ReportError(RequestCommandOpcode.PrepareWriteRequest, handle, AttErrorCode.WriteNotPermitted);
            }

            byte[] error = WriteCommandsSecurityCheck("Write", connection, RequestCommandOpcode.PrepareWriteRequest, curEntry, handle);
            if (error != null)
            {
                return error;
            }

            byte[] value = request.Skip(5).ToArray();

            ApiLoggingHelpers.LogApiCall(Logger, "#GATTSERVER# Write(handle: {0}, Data: {1})", handle, value.ToHexString());

            // The context for this connection and handle; its Entries queue is what ExecuteWrite
            // later replays.
            var prepareWriteContext = _prepWriteDb.GetValueOrDefault(connectionHandle).GetValueOrDefault(handle);
            // long avoids overflow when summing queued lengths. Offsets are ignored, so with
            // MaxValueSize 20, 15 bytes queued plus an 8-byte fragment gives 23 and
            // InvalidAttributeLength.
            long queuedLength = prepareWriteContext.Entries.Sum(e => (long)e.Buffer.Length);
            // The second test caps the number of queued fragments at MaxValueSize as well.
            if (queuedLength + value.Length > curEntry.MaxValueSize || prepareWriteContext.Entries.Count > curEntry.MaxValueSize)
            {
                Logger.Error("GattServer-PrepareWrite: Prepared data exceeds the attribute size: {0}", curEntry);
                return ReportError(RequestCommandOpcode.PrepareWriteRequest, handle, AttErrorCode.InvalidAttributeLength);
            }

            // The application sees each fragment with the prepared flag set and can reject it
            // before it is queued.
            AttErrorCode errorCode = curEntry.SetValue(connectionHandle, value, true);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error("GattServer-PrepareWrite: Application returned an error {0}", errorCode);
                return ReportError(RequestCommandOpcode.PrepareWriteRequest, handle, errorCode);
            }

            // Queued only after every check and the application accepted it, so a rejected
            // fragment leaves the queue unchanged.
            prepareWriteContext.Entries.Enqueue(new PrepareWriteContext.Entry(offset, value));

            // Response opcode, then request bytes 1 to 4 (handle and offset), then the value, as
            // the echo the client compares against what it sent.
            return new[] { (byte)ResponseOpcode.PrepareWriteResponse }.Concat(request.Skip(1).Take(4)).Concat(value).ToArray();
        }

        /// <summary>
        /// Applies or cancels all prepared writes of a connection. Flag 0 cancels, flag 1 assembles
        /// each handle's fragments and writes the result, and any other flag drops the queue and
        /// sends no reply.
        /// </summary>
        private byte[] ExecuteWrite(byte[] request, IConnection connection, ConnectionHandle connectionHandle)
        {
            byte[] response = { (byte)ResponseOpcode.ExecuteWriteResponse };

            // Exactly opcode plus the flags byte.
            if (request.Length != 2)
            {
                return ReportError(RequestCommandOpcode.ExecuteWriteRequest, AttErrorCode.InvalidPDU);
            }

            // No handle is passed, so a robust-caching failure here answers without a handle and
            // does not move the client to the pending state.
            byte[] result = CheckRobustCaching(connectionHandle, RequestCommandOpcode.ExecuteWriteRequest);
            if (result != null)
            {
                return result;
            }

            byte flags = request[1];
            ApiLoggingHelpers.LogApiCall(Logger, "#GATTSERVER# ExecuteWrite(flags: {0})", flags);

            if (flags == 0x00) // Cancel all prepared writes
            {
                _prepWriteDb.Remove(connectionHandle);
                return response;
            }

            // Returning null makes InternalQuery send no response at all.
            if (flags != 0x01)
            {
                // Reset the buffer
                _prepWriteDb.Remove(connectionHandle);
                return null; // ignore command
            }

            // Handles are written one after another; an error on a later handle leaves earlier
            // handles already written and discards the rest.
            foreach (var prepareWriteContext in _prepWriteDb.GetValueOrDefault(connectionHandle))
            {
                var handle = prepareWriteContext.Key;
                var value = prepareWriteContext.Value;

                var curEntry = _handles[handle];
                if (curEntry == null)
                {
                    // Reset the buffer
                    _prepWriteDb.Remove(connectionHandle);
                    return ReportError(RequestCommandOpcode.ExecuteWriteRequest, handle, AttErrorCode.InvalidHandle);
                }

                // Fragments are laid out by offset: an offset may not exceed the bytes assembled
                // so far, and overlapping fragments overwrite. For example, (0, 10 bytes) then
                // (10, 8 bytes) gives 18 bytes, while (0, 4) then (2, 4) gives 6 bytes whose bytes
                // 2 and 3 come from the second fragment.
                byte[] sum = new byte[0];
                foreach (var entry in value.Entries)
                {
                    // A fragment starting past the current end would leave a gap; for example, a
                    // first fragment at offset 5 fails because 5 is greater than 0.
                    if (entry.Offset > sum.Length)
                    {
                        Logger.Error($"GattServer-Read: Invalid offset: {curEntry}");
                        // Reset the buffer
                        _prepWriteDb.Remove(connectionHandle);
                        return ReportError(RequestCommandOpcode.ExecuteWriteRequest, handle, AttErrorCode.InvalidOffset);
                    }

                    // For fixed-size and variable-size entries alike, each fragment must end
                    // within MaxValueSize.
                    if (curEntry.FixedSize)
                    {
                        if (entry.Offset + entry.Buffer.Length > curEntry.MaxValueSize)
                        {
                            // Reset the buffer
                            _prepWriteDb.Remove(connectionHandle);
                            return ReportError(RequestCommandOpcode.ExecuteWriteRequest, handle, AttErrorCode.InvalidAttributeLength);
                        }
                    }
                    else if (entry.Offset + entry.Buffer.Length > curEntry.MaxValueSize)
                    {
                        // Reset the buffer
                        _prepWriteDb.Remove(connectionHandle);
                        return ReportError(RequestCommandOpcode.ExecuteWriteRequest, handle, AttErrorCode.InvalidAttributeLength);
                    }


                    // The buffer only grows, so a fragment inside the assembled range keeps its
                    // length.
                    int newSize = Math.Max(sum.Length, entry.Offset + entry.Buffer.Length);
                    Array.Resize(ref sum, newSize);
                    Array.Copy(entry.Buffer, 0, sum, entry.Offset, entry.Buffer.Length);
                }

                // A fixed-size entry also needs the assembled value to be exactly MaxValueSize,
                // which a single fragment alone cannot guarantee.
                if (curEntry.FixedSize && sum.Length != curEntry.MaxValueSize)
                {
                    // Reset the buffer
                    _prepWriteDb.Remove(connectionHandle);
                    return ReportError(RequestCommandOpcode.ExecuteWriteRequest, handle, AttErrorCode.InvalidAttributeLength);
                }

                // The assembled value is written as a direct write, with the prepared flag false.
                AttErrorCode errorCode = curEntry.SetValue(connectionHandle, sum, false);
                if (errorCode != AttErrorCode.NoError)
                {
                    // Reset the buffer
                    _prepWriteDb.Remove(connectionHandle);
                    return ReportError(RequestCommandOpcode.ExecuteWriteRequest, handle, errorCode);
                }
            }

            // Reset the buffer
            _prepWriteDb.Remove(connectionHandle);
            // The queue was removed just above, so a new sequence of prepared writes starts empty.
            return response;
        }

        /// <summary>
        /// Write Command never answers, so every failed check simply returns. Unlike Write, the
        /// handle is checked for existence before robust caching, the entry must be a
        /// characteristic that allows write without response, and the robust-caching check gets no
        /// handle.
        /// </summary>
        private void WriteCommand(byte[] request, IConnection connection, ConnectionHandle connectionHandle)
        {
            if (request.Length < 3)
            {
                return;
            }

            ushort handle = BitConverter.ToUInt16(request, 1);

            GattEntry curEntry = _handles[handle];
            if (curEntry == null)
            {
                return;
            }

            // Without a handle, an out-of-sync client is not moved to the pending state by this
            // check, so repeated Write Commands keep being dropped until some request that carries
            // a handle is processed.
            if (CheckRobustCaching(connectionHandle, RequestCommandOpcode.WriteCommand) != null)
            {
                return;
            }

            if (!curEntry.Permissions.WriteMask())
            {
                Logger.Error($"GattServer-WriteCommand: GATT entry does not support Writing: {curEntry} - Ignoring!");
                return;
            }

            byte[] error = WriteCommandsSecurityCheck("Write", connection, RequestCommandOpcode.WriteCommand, curEntry, handle);

            if (error != null)
            {
                return;
            }

            // Only entries backed by an ICharacteristic can take a Write Command; declarations and
            // descriptors are dropped.
            if (!(curEntry.GattEntityBase is ICharacteristic characteristic))
            {
                return;
            }

            if (!characteristic.CanWriteWithoutResponse)
            {
                Logger.Error($"GattServer-WriteCommand: GATT entry does not support Writing without response: {curEntry} - Ignoring!");
                return;
            }

            byte[] value = request.Skip(3).ToArray();

            ApiLoggingHelpers.LogApiCall(Logger, "#GATTSERVER# WriteCommand(handle: {0}, Data: {1})", handle, value.ToHexString());

            // Same length rules as Write: exact for fixed-size entries, at most MaxValueSize
            // otherwise.
            if (curEntry.FixedSize)
            {
                if (value.Length != curEntry.MaxValueSize)
                {
                    return;
                }
            }
            else if (value.Length > curEntry.MaxValueSize)
            {
                return;
            }

            var errorCode = curEntry.SetValue(connectionHandle, value, false);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error("GattServer-WriteCommand: User returned an error");
                return;
            }

            // Command never returns a response, even on error...
        }

        /// <summary>
        /// Builds an ATT Error Response for the request opcode with no attribute handle.
        /// </summary>
        private static byte[] ReportError(RequestCommandOpcode opcode, AttErrorCode reason)
        {
            return AttProtocolPacking.CreateAttErrorResponse(opcode, reason, null);
        }

        /// <summary>
        /// Handle 0 is not a valid attribute handle, so it is sent as "no handle" rather than as 0.
        /// </summary>
        private static byte[] ReportError(RequestCommandOpcode opcode, ushort handle, AttErrorCode reason)
        {
            return AttProtocolPacking.CreateAttErrorResponse(opcode, reason, handle != 0 ? new AttributeHandle(handle) : (AttributeHandle?)null);
        }

        /// <summary>
        /// Shared by all three write paths: authentication is checked before key size, and null
        /// means the write may proceed.
        /// </summary>
        private byte[] WriteCommandsSecurityCheck(string commandName, IConnection connection, RequestCommandOpcode opcode, GattEntry entry, ushort handle)
        {
            AttErrorCode errorCode = CheckAuthentication(entry, connection);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error($"GattServer-Write: GATT entry requires authentication but connection is not bonded: {entry}");
                return ReportError(opcode, handle, AttErrorCode.InsufficientAuthentication);
            }

            errorCode = CheckKeySize(entry, connection);
            if (errorCode != AttErrorCode.NoError)
            {
                Logger.Error($"GattServer-Write: Wrong key-size: {entry}");
                return ReportError(opcode, handle, errorCode);
            }

            return null;
        }

        /// <summary>
        /// Returns start itself if it holds an entry, otherwise the next occupied handle, or
        /// NotFound (0x10000) if none is left. For entries at 1, 2, 3 and 5, GetNextEntry(4)
        /// returns 5 and GetNextEntry(6) returns 0x10000; callers compare against a 16-bit end
        /// handle, so NotFound always ends their loops.
        /// </summary>
        private int GetNextEntry(int start)
        {
            while (start < NotFound && _handles[start] == null)
            {
                start += 1;
            }

            return start;
        }

        /// <summary>
        /// Perform checking and automatic update for clients using robust caching.
        /// </summary>
        /// <param name="opcode">The ATT request opcode.</param>
        /// <param name="handle">The (first) handle of the ATT request or null if not available for the request.</param>
        /// <returns>null if no Robust Caching check failed else an ATT error packet to return to the client as a result of the request.</returns>
        public byte[] CheckRobustCaching(ConnectionHandle connectionHandle, RequestCommandOpcode opcode, ushort? handle = null)
        {
            // Before StartServer there is no per-client state, so every request passes.
            if (_attributeAccess == null) // Never return an error if no attribute access has been specified
            {
                return null;
            }

            // Robust-caching state per client: after an out-of-sync error the client is put in the
            // pending state, and its next request makes it aware again and stores the current
            // hash. The first request after a database change fails, and later ones succeed.
            _attributeAccess.ReadClientChangeAware(connectionHandle, out ClientChangeAwareOptions changeAware);

            if (changeAware == ClientChangeAwareOptions.IsChangeUnawareButRobustCachingSupported)
            {
                Logger.Debug("GattServer-CheckRobustCaching: Client is pending-aware");

                changeAware = ClientChangeAwareOptions.ChangeAware;
                _attributeAccess.WriteClientChangeAware(connectionHandle, changeAware);
                _attributeAccess.WriteDatabaseHash(connectionHandle, _databaseHash);
            }

            _attributeAccess.ReadClientSupportedFeatures(connectionHandle, out ClientSupportedFeaturesOptions clientSupportedFeatures);

            // Only clients that set the RobustCaching feature and are change-unaware are refused;
            // other unaware clients are served normally.
            if (clientSupportedFeatures.HasFlag(ClientSupportedFeaturesOptions.RobustCaching) && changeAware == ClientChangeAwareOptions.ChangeUnaware)
            {
                Logger.Error("GattServer-CheckRobustCaching: Client is change-unaware");

                // With a handle, the client moves to the pending state, so its next request is
                // served; see the lines above.
                if (handle.HasValue)
                {
                    _attributeAccess.WriteClientChangeAware(connectionHandle, ClientChangeAwareOptions.IsChangeUnawareButRobustCachingSupported);
                    return ReportError(opcode, handle.Value, AttErrorCode.DatabaseOutOfSync);
                }

                // Without a handle the state stays unaware, so such requests keep failing until a
                // request with a handle passes through the branch above.
                return ReportError(opcode, AttErrorCode.DatabaseOutOfSync);
            }
            return null;
        }

        /// <summary>
        /// Perform checking and automatic update for clients using robust caching of a ReadByType request.
        /// </summary>
        /// <param name="opcode">The ATT request opcode.</param>
        /// <param name="startHandle">The Start Handle of the ATT ReadByType request .</param>
        /// <param name="endHandle">The End Handle of the ATT ReadByType request.</param>
        /// <param name="uuid">The Uuid of the ATT ReadByType request.</param>
        /// <returns>null if no Robust Caching check failed else an ATT error packet to return to the client as a result of the request.</returns>
        public byte[] CheckRobustCachingReadByType(ConnectionHandle connectionHandle, RequestCommandOpcode opcode, ushort startHandle, ushort endHandle, Uuid uuid)
        {
            // Same pending-to-aware step as CheckRobustCaching, with two differences for Read By
            // Type: some broad discovery requests are exempt from the out-of-sync error, and
            // reading the Database Hash over the whole range itself counts as resynchronizing.
            if (_attributeAccess == null) // Never return an error if no attribute access has been specified
            {
                return null;
            }

            _attributeAccess.ReadClientChangeAware(connectionHandle, out ClientChangeAwareOptions changeAware);

            if (changeAware == ClientChangeAwareOptions.IsChangeUnawareButRobustCachingSupported)
            {
                Logger.Info("GattServer-CheckRobustCachingReadByType: Client is pending-aware");

                changeAware = ClientChangeAwareOptions.ChangeAware;
                _attributeAccess.WriteClientChangeAware(connectionHandle, changeAware);
                _attributeAccess.WriteDatabaseHash(connectionHandle, _databaseHash);
            }


            // The out-of-sync check applies only when all four hold; a request starting at 1,
            // ending at 0xffff, or asking for include or characteristic declarations passes
            // unchecked.
            if (startHandle != 1 && endHandle != 0xffff && uuid != GattConsts.Uuids.IncludeServiceUuid && uuid != GattConsts.Uuids.CharacteristicUuid)
            {
                _attributeAccess.ReadClientSupportedFeatures(connectionHandle, out ClientSupportedFeaturesOptions clientSupportedFeatures);

                if (clientSupportedFeatures.HasFlag(ClientSupportedFeaturesOptions.RobustCaching) && changeAware == ClientChangeAwareOptions.ChangeUnaware)
                {
                    Logger.Error("GattServer-CheckRobustCachingReadByType: Client is change-unaware");

                    _attributeAccess.WriteClientChangeAware(connectionHandle, ClientChangeAwareOptions.IsChangeUnawareButRobustCachingSupported);

                    return ReportError(opcode, startHandle, AttErrorCode.DatabaseOutOfSync);
                }
            }
            else if (startHandle == 1 && endHandle == 0xffff && uuid == GattConsts.Uuids.DatabaseHashUuid)
            {
                // Reading the hash over 1..0xffff stores the current hash for the client and moves
                // an unaware client to the pending state, so its next request makes it aware.
                Logger.Info("GattServer-ReadByType: Client is Reading Database Hash");

                _attributeAccess.WriteDatabaseHash(connectionHandle, _databaseHash);

                if (changeAware == ClientChangeAwareOptions.ChangeUnaware)
                {
                    _attributeAccess.WriteClientChangeAware(connectionHandle, ClientChangeAwareOptions.IsChangeUnawareButRobustCachingSupported);
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the UUID from its string form before looking up a readable name, used only for
        /// log output.
        /// </summary>
        private static object GetUuidString(Uuid uuid)
        {
            return GattConsts.GetNameFromUuid(Uuid.Create(uuid.ToString()));
        }

        #endregion

        #region ATT Layer
        /// <summary>
        /// Initializes the ATT layer adapter.
        /// </summary>
        /// <param name="attLayer">In interface to the ATT layer.</param>
        public void InitAttLayer(IAttLayer attLayer)
        {
            // Must be set before any connection, query or notification, because those paths
            // dereference _attLayer without a check.
            _attLayer = attLayer;
        }

        /// <summary>
        /// The external callback used by the state machine execution in the execution thread.
        /// </summary>
        /// <param name="connectionHandle">Connection handle for this query.</param>
        /// <param name="request">The ATT Request data.</param>
        /// <param name="attMtuSize">Negotiated ATT MTU Size.</param>
        private void QueryCallback(ConnectionHandle connectionHandle, byte[] request, ushort attMtuSize)
        {
            // A request of one byte, such as a bare confirmation, is logged with -1 here;
            // InternalQuery still reads request[0] itself.
            int opcode = request.Length > 1 ? request[0] : -1;
            QueryResponse o = InternalQuery(request, connectionHandle, attMtuSize);

            // Handled requests either return a PDU to send or produce nothing, as for Write
            // Command and confirmations.
            if (o.CommandHandled)
            {
                if (o.HasResponse)
                {
                    var responseString = (ResponseOpcode)o.Response[0];
                    Logger.Debug($"Response: Opcode {responseString,-25} (0x{(int)responseString:X2}) (Connection Handle: {connectionHandle})  {o.Response.ToHexString()} ({o.Response.Length} bytes)");
                    // Responses travel through the same no-response send path as notifications;
                    // the ATT layer decides how to transmit them.
                    _attLayer.SendAttCommandNoResponse(connectionHandle, o.Response);
                }
                else
                {
                    Logger.Debug($"Response: (Connection Handle: {connectionHandle}). No Response. REQUEST Opcode was {(RequestCommandOpcode)(byte)opcode,-25} (0x{opcode:X2})");
                }
            }
            else
            {
                Logger.Debug("Command without response ({0} ({1:X2}))", (RequestCommandOpcode)(byte)opcode, opcode);

                // Commands carry bit 6 in the opcode and must never be answered, so unhandled ones
                // are only logged; unhandled requests get a RequestNotSupported error below.
                if (request.Length == 0 || (request[0] & AttPDUCommandFlag) == AttPDUCommandFlag)
                {
                    Logger.Warn($"Unhandled Slave ATT request COMMAND received: {opcode} (0x{(byte)opcode:X}. Packet: {request.ToHexString()} - ignoring");
                }
                else
                {
                    Logger.Warn($"Unhandled Slave ATT request received: {opcode} (0x{(byte)opcode:X}. Packet: {request.ToHexString()} - Sending Request-Not-Supported");
                    // The error names the received opcode, so the client can match it to its
                    // outstanding request.
                    byte[] resultPackage = AttProtocolPacking.CreateAttErrorResponse((RequestCommandOpcode)(byte)opcode, AttErrorCode.RequestNotSupported, null);

                    _attLayer.SendAttCommandNoResponse(connectionHandle, resultPackage);
                }
            }
        }

        /// <summary>
        /// This routine inserts the ATT packet into the state machine executed by the ATT execution thread.
        /// </summary>
        /// <param name="request">The ATT Request</param>
        /// <param name="connectionHandle">Connection handle for this query.</param>
        /// <returns>true if the Attribute was handled false otherwise (e.g. the packet is not a valid ATT Request command)</returns>
        /// <remarks>This is a wrapper of the existing function as routed via the state machine and it's internal queue.</remarks>
        public bool Query(byte[] request, ConnectionHandle connectionHandle, ushort attMtuSize)
        {
            // Runs on the caller's thread and only queues the request; the actual handling happens
            // later on the server thread.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            int opcode = request.Length > 1 ? request[0] : -1;
            try
            {
                Logger.Debug($"Query   : Opcode {(RequestCommandOpcode)(byte)opcode,-25} (0x{opcode:X2}) (Connection Handle: {connectionHandle}) ATT MTU Size: {attMtuSize}  {request.ToHexString()}");
                // true means the request was queued. Errors during later processing, such as an
                // unknown connection in InternalQuery, surface on the server thread and not here.
                GetGattServerThread().HandleIncomingQuery(connectionHandle, request, attMtuSize);
            }
            catch (Exception e)
            {
                Logger.Error(e, "GattServer.Query exception: {0}", e.Message);

                // If queuing itself fails, the client still gets a RequestNotSupported error so it
                // does not wait for a reply.
                _attLayer.SendAttCommandNoResponse(connectionHandle, AttProtocolPacking.AttErrorResponseRequestNotSupported((RequestCommandOpcode)(byte)opcode));

                return false;
            }

            return true;
        }
        #endregion

        #region GATT Helper Extensions

        /// <summary>
        /// Scans the inclusive range, skipping empty handles; a null uuid returns every entry. The
        /// loop variable is an int, so an end handle of 0xffff still ends the loop.
        /// </summary>
        public List<GattEntry> GetAttributes(ushort startHandle, ushort endHandle, Uuid uuid)
        {
            List<GattEntry> ret = new List<GattEntry>();
            for (int attributeHandle = startHandle; attributeHandle <= endHandle; attributeHandle++)
            {
                GattEntry entry = _handles[attributeHandle];
                if (entry == null)
                {
                    continue;
                }

                if (uuid == null || entry.Type == uuid)
                {
                    ret.Add(entry);
                }
            }
            return ret;
        }

        /// <summary>
        /// Entries needing encryption or authentication require a paired connection, and
        /// authentication further requires an authenticated SMP pairing. Both failures report
        /// InsufficientAuthentication; entries needing neither always pass.
        /// </summary>
        public AttErrorCode CheckAuthentication(GattEntry entry, IConnection connection)
        {
            ISmpController smpController = connection.GetController<ISmpController>();

            if (entry.EncryptionRequired || entry.AuthenticationRequired)
            {
                if (connection.State != ConnectionState.Paired)
                {
                    return AttErrorCode.InsufficientAuthentication;
                }

                if (entry.AuthenticationRequired && !smpController.Authenticated)
                {
                    return AttErrorCode.InsufficientAuthentication;
                }
            }
            return AttErrorCode.NoError;
        }

        /// <summary>
        /// Applied to every entry whatever its security flags. With a required size of 16 and a
        /// connection key size of 7, access fails with InsufficientEncryptionKeySize.
        /// </summary>
        public AttErrorCode CheckKeySize(GattEntry entry, IConnection connection)
        {
            ISmpController smpController = connection.GetController<ISmpController>();

            int keySize = smpController.KeySize;

            if (keySize < entry.RequiredKeySize)
            {
                Logger.Debug($"Access to '{entry.Handle}' (type {entry.Type}) require Key-Size {entry.RequiredKeySize} or more but connection is encrypted with Key-Size {keySize}");
                return AttErrorCode.InsufficientEncryptionKeySize;
            }
            return AttErrorCode.NoError;
        }

        #endregion

        #region IDisposable
        /// <summary>
        /// Timers are disposed and cleared first, so OnDeviceDisconnected afterwards skips timer
        /// removal through its null check.
        /// </summary>
        public void Dispose()
        {
            if (_commandTimers != null)
            {
                _commandTimers.Dispose();
                _commandTimers = null;
            }

            // The thread is stopped and disposed only while it is still running.
            if (_connectionServerThread.IsRunning)
            {
                _connectionServerThread.StopThreadWait();
                _connectionServerThread.Dispose();
            }
        }
        #endregion
    }
}
