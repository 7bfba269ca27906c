/*
 * Keeps a host-side table of connections placed in connection strict scheduling slots:
 * low-priority devices take slots 0 up to the low-device maximum minus one, and high-priority
 * devices take the slots after them. AddCssDeviceAsync creates a device and either assigns its
 * slot locally or asks the controller to slot the next connection.
 * UpdateLastCssDevicesConnectionHandle then binds the newest device to its handle, and
 * RemoveCssDeviceAsync frees a slot for reuse. SetConnectionThroughputModeAsync switches a pair of
 * non-Low devices between High and LowPowerIso, moving slots and resizing packets, while
 * OnCssSlotChange confirms slot changes and refreshes the load balancer. The table-changing
 * methods and both event handlers serialize on one semaphore.
 */
using Syvonor.Core.Domain;
using Syvonor.Domain;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Logging;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.HCI.Events;

namespace Syvonor.HCI
{
    /// <summary>
    /// Main configuration for Connection Strict Scheduling.
    /// All defined devices, their priorities and slots are defined here.
    /// </summary>
    public sealed class ConnectionStrictScheduling : IConnectionStrictScheduling, IDisposable
    {
        /// <summary>
        /// Devices in the order they were added; each carries its own Index, which is shifted down
        /// on removal and is not the list position.
        /// </summary>
        private readonly List<CSSDevice> _devices;
        /// <summary>
        /// Capacity per priority class, fixed at construction; a zero maximum makes
        /// AddCssDeviceAsync reject that class outright.
        /// </summary>
        private readonly ushort _maxNumberOfHighPriorityDevices;
        private readonly ushort _maxNumberOfLowPriorityDevices;
        /// <summary>
        /// Live counts per class, raised on each add and lowered on each removal.
        /// </summary>
        private ushort _currentNumberOfHighPriorityDevices;
        private ushort _currentNumberOfLowPriorityDevices;

        /// <summary>
        /// Equals the low-device maximum, so low devices own slots 0 through this value minus one
        /// and high devices own the rest; for example 8 slots with 2 low devices give low slots 0
        /// and 1 and high slots 2 to 7.
        /// </summary>
        private readonly int _totalLowPrioritySlots;
        private readonly int _totalHighPrioritySlots;
        /// <summary>
        /// Next slot handed to a low-priority add; it advances by one per add and is reset to a
        /// removed low device's slot so that slot is reused next.
        /// </summary>
        private int _currentLowPrioritySlotIndex;
        /// <summary>
        /// Next slot handed to a high-priority add, starting at the first slot after the low block.
        /// </summary>
        private int _currentHighPrioritySlotIndex;

        /// <summary>
        /// Source of each new device's Index; it only ever grows.
        /// </summary>
        private int _currentCssDeviceIndex;
        /// <summary>
        /// Index of the most recently added device, which UpdateLastCssDevicesConnectionHandle and
        /// a removal with a null handle use to find it.
        /// </summary>
        private int _lastCssDeviceIndex;

        private IHciLayer _hciLayer;
        private IDataLoadBalancer _loadBalancer;

        /// <summary>
        /// Looked up from LogManager on every access rather than cached in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<ConnectionStrictScheduling>();
        public uint SlotPeriodUs { get; }
        public uint NumberOfSlots { get; }

        /// <summary>
        /// Single-entry semaphore guarding the device list, counters and slot indexes across async
        /// event handlers and public calls.
        /// </summary>
        private readonly SemaphoreSlim _asyncLock = new SemaphoreSlim(1);

        /// <summary>
        /// Checks the two required dependencies, derives the slot split from the device limits and
        /// subscribes to data length change events; Dispose removes that subscription.
        /// </summary>
        public ConnectionStrictScheduling(IHciLayer hciLayer, uint slotPeriodUs, uint numberOfSlots, ushort numberOfHighPriorityDevices, ushort numberOfLowPriorityDevices, IDataLoadBalancer loadBalancer)
        {
            _ = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
            _ = loadBalancer ?? throw new ArgumentNullException(nameof(loadBalancer));

            _devices = new List<CSSDevice>();
            _maxNumberOfHighPriorityDevices = numberOfHighPriorityDevices;
            _maxNumberOfLowPriorityDevices = numberOfLowPriorityDevices;
            _currentNumberOfHighPriorityDevices = 0;
            _currentNumberOfLowPriorityDevices = 0;

            _totalLowPrioritySlots = numberOfLowPriorityDevices;
            // For example 8 slots and 2 low devices give 6 high slots; this value is read only by
            // ToString.
            _totalHighPrioritySlots = (int)(numberOfSlots - _totalLowPrioritySlots);
            _currentLowPrioritySlotIndex = 0;
            _currentHighPrioritySlotIndex = _totalLowPrioritySlots;

            _currentCssDeviceIndex = 0;
            _lastCssDeviceIndex = 0;

            _hciLayer = hciLayer;
            _loadBalancer = loadBalancer;

            SlotPeriodUs = slotPeriodUs;
            NumberOfSlots = numberOfSlots;

            Logger.Info(this);

            // The handler records the packet sizes the controller reports, which
            // UpdatePacketLengthToLastSaved later sends back.
            _hciLayer.HciEvents.OnLeDataLengthChange += HciEvents_OnLeDataLengthChange;
        }

        /// <summary>
        /// Used when wishing to change the channel the given device is on.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slotIndex"></param>
        /// <returns></returns>
        /// <exception cref="ControllerBusyException">If controller is busy with CSS computation</exception>
        /// <exception cref="ArgumentOutOfRangeException">Desired slot index is negative (must start at 0)</exception>
        /// <exception cref="Exception">Unknown error</exception>
        private async Task SetNextConnectionSlotAsync(CSSDevice device, int slotIndex, CancellationToken cancellationToken)
        {
            // Asks the controller to place the next connection to be created in the given slot; no
            // connection handle is sent, so AddCssDeviceAsync can call this before the device has
            // one. A null device raises a plain Exception, not an argument exception.
            if (device == null)
                throw new Exception($"{nameof(SetNextConnectionSlotAsync)}: device == null");

            if (slotIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(slotIndex), $"{nameof(SetNextConnectionSlotAsync)}: slotIndex out of range");

            // A request already running for this device makes this call log a warning and return
            // without sending anything.
            if (device.SetSlotInProgress)
            {
                Logger.Warn($"{nameof(SetNextConnectionSlotAsync)}: Setting slot already in progress.");
                return;
            }

            // The slot is recorded before the controller answers, so it stays recorded even when
            // the command fails.
            device.SetSlotInProgress = true;
            device.CurrentSlotIndex = slotIndex;

            // Convert.ToUInt16 throws OverflowException for slot indexes above 65535.
            HciStatusResponse response = await _hciLayer.SetNextSlotCSSAsync(Convert.ToUInt16(slotIndex), cancellationToken).ConfigureAwait(false); 
            
            // Unlike SetConnectionSlotAsync, the flag is cleared as soon as the command returns,
            // without waiting for a slot change event.
            device.SetSlotInProgress = false;

            if (response.Status == (byte)HciErrorCode.Success)
                return;
            // AddCssDeviceAsync catches this busy case and carries on adding the device.
            if (response.Status == (byte)HciErrorCode.ControllerBusy)
                throw new ControllerBusyException($"{nameof(IHciLayer.SetNextSlotCSSAsync)} failed. Controller busy.");

            // Any other status is reported with its hex value and its HciErrorCode name, which
            // Enum.GetName gives as null for values the enum lacks.
            throw new Exception($"{nameof(IHciLayer.SetNextSlotCSSAsync)} failed. Result status: {response.Status.ToString("x2")}, {Enum.GetName(typeof(Syvonor.Core.Domain.HciErrorCode), response.Status)}");
        }

        /// <summary>
        /// Used when wishing to change the channel the given device is on.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="slotIndex"></param>
        /// <returns></returns>
        /// <exception cref="ControllerBusyException">If controller is busy with CSS computation</exception>
        /// <exception cref="ArgumentOutOfRangeException">Desired slot index is negative (must start at 0)</exception>
        /// <exception cref="Exception">Unknown error</exception>
        private async Task SetConnectionSlotAsync(CSSDevice device, int slotIndex, CancellationToken cancellationToken)
        {
            // Moves an existing connection, identified by its handle, to another slot;
            // SetConnectionThroughputModeAsync uses it to move one device of a High or LowPowerIso
            // pair.
            if (device == null)
                throw new ArgumentException($"{nameof(SetConnectionSlotAsync)}: device == null");

            if (slotIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(slotIndex), $"{nameof(SetConnectionSlotAsync)}: slotIndex out of range");

            // Unlike SetNextConnectionSlotAsync, an in-progress request is skipped without a log
            // entry.
            if (device.SetSlotInProgress)
            {
                return;
            }

            device.SetSlotInProgress = true;
            // The requested slot is stored first so OnCssSlotChange can compare it with the slot
            // the controller reports.
            device.CurrentSlotIndex = slotIndex;

            // On success, SetSlotInProgress stays true after this call and is cleared only by
            // OnCssSlotChange when the reported slot matches the requested one. If that event never
            // arrives, later slot requests for this device are silently skipped.
            CssSlotChangeResponse response = await _hciLayer.SetConnectionSlotCSSAsync(device.ConnectionHandle, Convert.ToUInt16(slotIndex), cancellationToken).ConfigureAwait(false);

            if(response.Status == (byte)HciErrorCode.Success)
                return;
            // On any failed status the flag is released here, so the device can take a new
            // request.
            device.SetSlotInProgress = false;
            if (response.Status == (byte)HciErrorCode.ControllerBusy)
                throw new ControllerBusyException($"{nameof(IHciLayer.SetConnectionSlotCSSAsync)} failed. Controller busy.");

            throw new Exception($"{nameof(IHciLayer.SetConnectionSlotCSSAsync)} failed. Result status: {response.Status.ToString("x2")}, {Enum.GetName(typeof(Syvonor.Core.Domain.HciErrorCode), response.Status)}");
        }

        /// <summary>
        /// Sends the load balancer a snapshot of every device's handle and current priority in list
        /// order; its only caller, OnCssSlotChange, runs it under the lock.
        /// </summary>
        private void UpdateLoadBalancer()
        {
            KeyValuePair<ConnectionHandle, ConnectionPriority>[] connections = new KeyValuePair<ConnectionHandle, ConnectionPriority>[_devices.Count];
            for (int i = 0; i < _devices.Count; i++)
            {
                connections[i] = new KeyValuePair<ConnectionHandle, ConnectionPriority>(_devices[i].ConnectionHandle, _devices[i].ConnectionPriority);
            }
            _loadBalancer.UpdateConnections(connections);
        }

        /// <summary>
        /// Handles the controller's data length change for a tracked connection, updating the
        /// device's current sizes and, unless a forced minimum is pending, its saved host sizes.
        /// </summary>
        private async Task HciEvents_OnLeDataLengthChange(object sender, LeDataLengthChangeEventArgs args, CancellationToken cancellationToken)
        {
            // Waits without the event's cancellation token, so a queued update is not dropped by
            // cancellation.
            await _asyncLock.WaitAsync().ConfigureAwait(false);

            try
            {
                var device = _devices.Find(x => x.ConnectionHandle == args.ConnectionHandle);

                // Events for connections not in the table are only logged.
                if (device == null)
                {
                    Logger.Warn("HciEvents_OnLeDataLengthChange: No CSS device with handle: {0} found!", args.ConnectionHandle);
                    return;
                }

                // While StoreOctets is true, the reported sizes are taken as the host's chosen
                // values and saved for later restore.
                if (device.StoreOctets)
                {
                    device.CurrentMaxTxOctets = args.MaxTxOctets;
                    device.CurrentMaxRxOctets = args.MaxRxOctets;
                    device.SetByHostMaxTxOctets = args.MaxTxOctets;
                    device.SetByHostMaxRxOctets = args.MaxRxOctets;
                }
                else
                {
                    // In this class StoreOctets is cleared only by UpdatePacketLengthToMin, so
                    // this event carries the forced minimum: the current sizes change but the
                    // saved ones stay, and saving is re-armed for later events.
                    device.CurrentMaxTxOctets = args.MaxTxOctets;
                    device.CurrentMaxRxOctets = args.MaxRxOctets;
                    device.StoreOctets = true;
                }

                Logger.Debug("CSS HciEvents_OnLeDataLengthChange: CurrentMaxTxOctets: {0}, CurrentMaxRxOctets: {1}, SetByHostMaxTxOctets: {2}, SetByHostMaxRxOctets: {3}", device.CurrentMaxTxOctets, device.CurrentMaxRxOctets, device.SetByHostMaxTxOctets, device.SetByHostMaxRxOctets);
            }
            finally
            {
                _asyncLock.Release();
            }
        }

        /// <summary>
        /// Sends a vendor-specific data length command, pairing each octet count with the maximum
        /// packet time the HCI layer computes for it. It takes no lock itself; both callers run
        /// inside SetConnectionThroughputModeAsync's lock.
        /// </summary>
        private async Task UpdatePacketLength(ConnectionHandle connectionHandle, int txOctets, int rxOctets, CancellationToken cancellationToken)
        {
            CSSDevice device = null;

            device = _devices.Find(x => x.ConnectionHandle == connectionHandle);

            if (device == null)
            {
                Logger.Error("UpdatePacketLength: No CSS device with handle: {0} found!", connectionHandle);
                return;
            }


            // Requests matching the last reported sizes are skipped without sending a command.
            if (device.CurrentMaxTxOctets == txOctets && device.CurrentMaxRxOctets == rxOctets)
            {
                Logger.Debug("UpdatePacketLength: CSS device already has correct packet length.");
                return;
            }

            // These casts need the HCI layer to also implement IHciLayerEx and throw
            // InvalidCastException otherwise.
            var txTime = ((IHciLayerEx)_hciLayer).GetMaxPacketTime((ushort)txOctets);
            var rxTime = ((IHciLayerEx)_hciLayer).GetMaxPacketTime((ushort)rxOctets);

            await _hciLayer.SetDataLengthVSAsync(connectionHandle, (ushort)txOctets, txTime, (ushort)rxOctets, rxTime, cancellationToken);
        }

        /// <summary>
        /// Shrinks a connection to 27 transmit and receive octets, the minimum LE data length in
        /// the Bluetooth specification, but only when the slot period is 1250 µs; other periods
        /// leave packet sizes alone.
        /// </summary>
        private async Task UpdatePacketLengthToMin(ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            if (SlotPeriodUs != 1250)
            {
                return;
            }

            CSSDevice device = null;

            device = _devices.Find(x => x.ConnectionHandle == connectionHandle);

            if (device == null)
            {
                Logger.Error("UpdatePacketLengthToMin: No CSS device with handle: {0} found!", connectionHandle);
                return;
            }

            // Clearing StoreOctets before the command makes the next data length event keep the
            // saved host sizes, so UpdatePacketLengthToLastSaved can restore them.
            device.StoreOctets = false;

            Logger.Debug("UpdatePacketLengthToMin: CSS handle: {0}, octets: {1}, {2}", connectionHandle, 27, 27);

            await UpdatePacketLength(connectionHandle, 27, 27, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends back the sizes last saved by HciEvents_OnLeDataLengthChange, again only for a 1250
        /// µs slot period.
        /// </summary>
        private async Task UpdatePacketLengthToLastSaved(ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            if (SlotPeriodUs != 1250)
            {
                return;
            }

            CSSDevice device = null;
            int savedOctetTx = 0;
            int savedOctetRx = 0;

            device = _devices.Find(x => x.ConnectionHandle == connectionHandle);

            if (device == null)
            {
                Logger.Error("UpdatePacketLengthToLastSaved: No CSS device with handle: {0} found!", connectionHandle);
                return;
            }

            savedOctetTx = device.SetByHostMaxTxOctets;
            savedOctetRx = device.SetByHostMaxRxOctets;

            Logger.Debug("UpdatePacketLengthToLastSaved: CSS handle: {0}, {1}, {2}", connectionHandle, savedOctetTx, savedOctetRx);

            await UpdatePacketLength(connectionHandle, savedOctetTx, savedOctetRx, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Will remove the CSS device that fits either the connection handle or the last added device (passed parameter must be NULL)
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <exception cref="ControllerBusyException">If controller is busy with CSS computation</exception>
        /// <exception cref="OperationCanceledException"> Cancellation is requested on the <see cref="CancellationToken"/></exception>
        /// <exception cref="Exception">No device added</exception>
        public async Task RemoveCssDeviceAsync(ConnectionHandle? connectionHandle, CancellationToken cancellationToken)
        {
            // Holds the gap between the low-device maximum and the low devices still present; it
            // is used only when the last high device goes.
            ushort extraSlotOffset = 0;

            Logger.Debug($"{nameof(RemoveCssDeviceAsync)}: ConnectionHandle: {connectionHandle}");

            // The lock is taken without the token and cancellation is checked only after release,
            // so a cancelled call still finishes the removal and then throws
            // OperationCanceledException.
            await _asyncLock.WaitAsync().ConfigureAwait(false);

            try
            {
                // An empty table throws, while a handle that matches no device returns quietly.
                if (_devices.Count == 0)
                {
                    throw new Exception("No device to remove");
                }

                CSSDevice removedDevice;

                if (connectionHandle != null)
                {
                    removedDevice = _devices.Find(x => x.ConnectionHandle == connectionHandle);
                }
                else
                {
                    // With a null handle the device whose Index equals the last added index is
                    // taken, and that index steps back one so a further null removal takes the
                    // device before it.
                    removedDevice = _devices.Find(x => x.Index == _lastCssDeviceIndex);
                    _lastCssDeviceIndex--;
                }

                if (removedDevice == null)
                    return;
                else
                    Logger.Debug("Removing: \n" + removedDevice.ToString());

                // Indexes above the removed one shift down by one so they stay in step with the
                // decremented last added index.
                foreach (var device in _devices)
                {
                    // With a handle, the removed device is excluded by handle; with a null handle
                    // it is excluded because its Index is not greater than itself.
                    if (connectionHandle != device.ConnectionHandle && device.Index > removedDevice.Index)
                    {
                        device.Index -= 1;
                    }
                }

                if (removedDevice.ConnectionPriority == ConnectionPriority.Low)
                {
                    // The freed low slot becomes the next one handed out, so the next low add
                    // fills the gap.
                    _currentLowPrioritySlotIndex = removedDevice.CurrentSlotIndex;
                    _currentNumberOfLowPriorityDevices -= 1;
                }
                else
                {
                    //currentNumberOfHighPriorityDevices is updateed AFTER finding the device, so if not updated it will be 1 still
                    if (_currentNumberOfHighPriorityDevices == 1 && _currentNumberOfLowPriorityDevices != 0)
                    {
                        // The result always equals the low-device maximum, the first high slot;
                        // for example a maximum of 3 with 1 low device left gives 1 + 2 = 3.
                        extraSlotOffset = (ushort)(_maxNumberOfLowPriorityDevices - _currentNumberOfLowPriorityDevices);
                        _currentHighPrioritySlotIndex = _currentNumberOfLowPriorityDevices + extraSlotOffset;
                    }
                    else if (_currentNumberOfHighPriorityDevices == 1)
                    {
                        // With no low devices left, high assignment starts again from the first
                        // slot after the low block.
                        _currentHighPrioritySlotIndex = _totalLowPrioritySlots;
                    }
                    else
                    {
                        // With other high devices left, the removed device's slot is the next one
                        // handed to a high add.
                        _currentHighPrioritySlotIndex = removedDevice.CurrentSlotIndex;
                    }

                    _currentNumberOfHighPriorityDevices -= 1;
                    // Removing a high device also steps the last added index back, on top of the
                    // step taken for a null handle.
                    _lastCssDeviceIndex -= 1;
                }

                // The device leaves the list last, after counters and indexes have been adjusted
                // from its fields.
                _devices.Remove(removedDevice);
            }
            finally
            {
                _asyncLock.Release();
            }

            // Reached only when removal finished or returned early; a cancellation requested
            // meanwhile surfaces here as OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Adds a device to the CSS priority list and assigns the proper priority slot
        /// </summary>
        /// <param name="isHighPriority"></param>
        /// <exception cref="Exception">Maximum number of devices reached</exception>
        /// <exception cref="Exception">CSS disabled</exception>
        /// <exception cref="Exception">Maximum number of devices reached</exception>
        /// <exception cref="Exception">CSS disabled</exception>
        public async Task AddCssDeviceAsync(bool isHighPriority, CancellationToken cancellationToken)
        {
            // Waits with the token, so a cancelled call can throw before taking the lock and
            // leaves the table unchanged.
            await _asyncLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                if (isHighPriority)
                {
                    // A class with a zero maximum can never take devices, so requests for it fail
                    // before any state changes.
                    if (_maxNumberOfHighPriorityDevices == 0)
                    {
                        throw new Exception("CSS can not add high priority connection.");
                    }
                }
                else
                {
                    if (_maxNumberOfLowPriorityDevices == 0)
                    {
                        throw new Exception("CSS can not add low priority connection.");
                    }
                }

                // A full class is rejected here, before any state changes.
                if (isHighPriority && _currentNumberOfHighPriorityDevices == _maxNumberOfHighPriorityDevices && _maxNumberOfHighPriorityDevices != 0)
                {
                    throw new Exception("Max number of CSS high priority connections reached. Can not add another connection.");
                }

                if (!isHighPriority && _currentNumberOfLowPriorityDevices == _maxNumberOfLowPriorityDevices && _maxNumberOfLowPriorityDevices != 0)
                {
                    throw new Exception("Max number of CSS low priority connections reached. Can not add another connection.");
                }

                ConnectionPriority connectionPriority = isHighPriority ? ConnectionPriority.High : ConnectionPriority.Low;

                // The new device takes the next Index and becomes the last added device, which
                // UpdateLastCssDevicesConnectionHandle later binds to a handle.
                CSSDevice cssDevice = new CSSDevice(connectionPriority, _currentCssDeviceIndex);

                _lastCssDeviceIndex = _currentCssDeviceIndex;
                _currentCssDeviceIndex++;

                // When the device limits and slot count differ by at most one, slots are handed
                // out in sequence with no controller command; for example 2 high and 2 low with 4
                // or 5 slots qualify, while 6 slots do not.
                if (Math.Abs(_maxNumberOfHighPriorityDevices + _maxNumberOfLowPriorityDevices - NumberOfSlots) <= 1)
                {
                    Logger.Info("Value abs(devices - slots) <= 1 -> automatically assigned slots.");

                    // Splits by the priority chosen above, each branch taking its class's next
                    // slot, advancing it by one and counting the device.
                    if (connectionPriority > 0)
                    {
                        cssDevice.CurrentSlotIndex = _currentHighPrioritySlotIndex;
                        _currentHighPrioritySlotIndex += 1;
                        _currentNumberOfHighPriorityDevices += 1;
                    }
                    else
                    {
                        cssDevice.CurrentSlotIndex = _currentLowPrioritySlotIndex;
                        _currentLowPrioritySlotIndex += 1;
                        _currentNumberOfLowPriorityDevices += 1;
                    }

                    // The auto-assigned device is added and the method returns without the debug
                    // dump of the table.
                    _devices.Add(cssDevice);
                    Logger.Info(cssDevice);
                    return;
                }

                if (connectionPriority > 0)
                {
                    if (_currentNumberOfHighPriorityDevices < _maxNumberOfHighPriorityDevices)
                    {
                        Logger.Debug("CSS: Adding high priority device.");
                        try
                        {
                            // Asks the controller to put the coming connection in the current high
                            // slot; a busy controller is logged and treated as success, while
                            // other failures propagate and the device is not added.
                            await SetNextConnectionSlotAsync(cssDevice, _currentHighPrioritySlotIndex, cancellationToken).ConfigureAwait(false);
                        }
                        catch (ControllerBusyException)
                        {
                            Logger.Info("SetNextConnectionSlot: Already on the correct slot.\n");
                        }
                        _currentNumberOfHighPriorityDevices += 1;
                        // The next high slot is set to a fixed value, not incremented: the low
                        // block size plus the high slot count divided by the high maximum; for
                        // example 8 slots, 2 low and 2 high give 2 + 6 / 2 = 5, so the first high
                        // device asks for slot 2 and the next for slot 5.
                        _currentHighPrioritySlotIndex = (int)(_totalLowPrioritySlots + (NumberOfSlots - _totalLowPrioritySlots) / (_maxNumberOfHighPriorityDevices));
                    }
                }
                else
                {
                    if (_currentNumberOfLowPriorityDevices < _maxNumberOfLowPriorityDevices)
                    {
                        Logger.Debug("CSS: Adding low priority device.");
                        try
                        {
                            // Low devices ask for the current low slot, which then advances by
                            // one.
                            await SetNextConnectionSlotAsync(cssDevice, _currentLowPrioritySlotIndex, cancellationToken).ConfigureAwait(false);
                        }
                        catch (ControllerBusyException)
                        {
                            Logger.Info("SetNextConnectionSlot: Already on the correct slot.\n");
                        }
                        _currentNumberOfLowPriorityDevices += 1;
                        _currentLowPrioritySlotIndex += 1;
                    }
                }

                // The device joins the list before UpdateLastCssDevicesConnectionHandle binds a
                // connection handle to it.
                _devices.Add(cssDevice);

                if (Logger.IsDebugEnabled)
                {
                    foreach (var item in _devices)
                    {
                        Logger.Debug(item);
                    }
                }
            }
            finally
            {
                _asyncLock.Release();
            }
        }

        /// <summary>
        /// Last created Device must be an Immediate connection OR
        /// CreateConnection or CreateConnectionCancel must be called after UpdateLastCssDevicesConnectionHandle
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <exception cref="Exception">No device to update</exception>
        public void UpdateLastCssDevicesConnectionHandle(ConnectionHandle connectionHandle)
        {
            Logger.Debug($"{nameof(UpdateLastCssDevicesConnectionHandle)}: ConnectionHandle: {connectionHandle}");
            // Blocks the calling thread until the lock is free, since this method is not async.
            _asyncLock.Wait();

            try
            {
                if (_devices.Count > 0)
                {
                    // Only the device with the last added Index gets the handle; if none matches,
                    // the call returns without change, while an empty table throws.
                    var lastCssDevice = _devices.Find(x => x.Index == _lastCssDeviceIndex);

                    if (lastCssDevice == null)
                        return;

                    lastCssDevice.ConnectionHandle = connectionHandle;

                    Logger.Debug(lastCssDevice);
                }
                else
                {
                    throw new Exception("No device to update");
                }
            }
            finally
            {
                _asyncLock.Release();
            }
        }

        /// <summary>
        /// Sets a connection priority based on <see cref="ConnectionThroughputMode"/>
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <param name="mode"></param>
        /// <returns>-1: Error, 1: Do not need to change the connection priority</returns>
        /// <exception cref="Exception">
        /// -Attempting to change a low priority connection
        /// -High Priority device not on CSS list
        /// -Could not find a device to change to low priority
        /// </exception>
        /// <exception cref="ArgumentException">Low or unrecognised priority requested</exception>
        /// <exception cref="ControllerBusyException">If controller is busy with CSS computation</exception>
        public async Task<int> SetConnectionThroughputModeAsync(ConnectionHandle connectionHandle, ConnectionThroughputMode mode, CancellationToken cancellationToken)
        {
            //Converts throughput to priority
            ConnectionPriority newPriority = mode == ConnectionThroughputMode.IsochronousOnly ? ConnectionPriority.LowPowerIso : ConnectionPriority.High;

            // The target is the device with the given handle; the partner is the last other device
            // in the list whose priority ranks above Low, so with more than two such devices only
            // that last one is used.
            CSSDevice deviceToSetPrio = null;
            CSSDevice deviceToAdjust = null;

            await _asyncLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                foreach (var dev in _devices)
                {
                    if (dev.ConnectionHandle == connectionHandle)
                    {
                        // A Low device can't switch modes; the check stops the scan before any
                        // state changes.
                        if (dev.ConnectionPriority == ConnectionPriority.Low)
                        {
                            throw new Exception($"{nameof(SetConnectionThroughputModeAsync)}: Can not change throughput mode for Low Priority device.");
                        }

                        deviceToSetPrio = dev;
                        continue;
                    }
                    // Relies on ConnectionPriority ordering, taking every value above Low, such as
                    // High and LowPowerIso, as a partner candidate.
                    if (dev.ConnectionPriority > ConnectionPriority.Low)
                    {
                        deviceToAdjust = dev;
                    }
                }

                if (deviceToSetPrio == null)
                {
                    throw new Exception($"{nameof(SetConnectionThroughputModeAsync)}: No high priority device initialized with CSS.");
                }

                // A partner is required because each mode change moves one of the pair and resizes
                // packets on the other.
                if (deviceToAdjust == null)
                {
                    throw new Exception($"{nameof(SetConnectionThroughputModeAsync)}: No high priority device to adjust.");
                }

                //No need to set the connection priority or update the packet length, if requested priority is already set
                if (deviceToSetPrio.ConnectionPriority == newPriority)
                {
                    // Returning 1 signals the requested mode was already in place; no slot or
                    // packet change is made.
                    return 1;
                }

                Logger.Info($"{nameof(SetConnectionThroughputModeAsync)}: Set {Enum.GetName(typeof(ConnectionPriority), newPriority)} priority to connection: {deviceToSetPrio.ConnectionHandle}");

                // The mapping above yields only High or LowPowerIso, so the Low and default cases
                // are not reached from it.
                switch (newPriority)
                {
                    case ConnectionPriority.Low:
                        throw new ArgumentException("SetConnectionThroughputModeAsync: Low priority connection not allowed. Use HighPriority instead");

                    case ConnectionPriority.High:
                        // Switching to High acts only when the partner is already High; otherwise
                        // nothing changes and the method still returns 0.
                        if (deviceToAdjust.ConnectionPriority == ConnectionPriority.High)
                        {
                            Logger.Debug($"deviceToSetPrio: Setting prio: {newPriority} to connection handle: {deviceToSetPrio.ConnectionHandle}");
                            deviceToSetPrio.ConnectionPriority = newPriority;

                            // Whichever of the pair sits at the higher slot moves to the second
                            // high slot the add path uses; for example 8 slots, 2 low and 2 high
                            // give 2 + 6 / 2 = 5.
                            if (deviceToSetPrio.CurrentSlotIndex > deviceToAdjust.CurrentSlotIndex)
                            {
                                await SetConnectionSlotAsync(deviceToSetPrio, (int)(_totalLowPrioritySlots + (NumberOfSlots - _totalLowPrioritySlots) / _maxNumberOfHighPriorityDevices), cancellationToken).ConfigureAwait(false);
                            }
                            else
                            {
                                await SetConnectionSlotAsync(deviceToAdjust, (int)(_totalLowPrioritySlots + (NumberOfSlots - _totalLowPrioritySlots) / (_maxNumberOfHighPriorityDevices)), cancellationToken).ConfigureAwait(false);
                            }

                            // The partner's packet sizes return to its saved host values, undoing
                            // the 27-octet minimum set on it when the target entered LowPowerIso.
                            await UpdatePacketLengthToLastSaved(deviceToAdjust.ConnectionHandle, cancellationToken);
                        }
                        break;

                    case ConnectionPriority.LowPowerIso:
                        // The partner is shrunk before the target's priority and slots change;
                        // this has no effect unless the slot period is 1250 µs.
                        await UpdatePacketLengthToMin(deviceToAdjust.ConnectionHandle, cancellationToken);

                        Logger.Debug($"deviceToSetPrio: Setting prio: {newPriority} to connection handle: {deviceToSetPrio.ConnectionHandle}");
                        deviceToSetPrio.ConnectionPriority = newPriority;

                        // The higher-slot device moves: the target to the low block size plus one,
                        // or the partner to the final slot; for example with 8 slots and 2 low,
                        // the target goes to 3 or the partner to 7.
                        if (deviceToSetPrio.CurrentSlotIndex > deviceToAdjust.CurrentSlotIndex)
                        {
                            await SetConnectionSlotAsync(deviceToSetPrio, _totalLowPrioritySlots + 1, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await SetConnectionSlotAsync(deviceToAdjust, (int)(NumberOfSlots - 1), cancellationToken).ConfigureAwait(false);
                        }

                        // When the partner was itself LowPowerIso the roles swap: the partner goes
                        // back to High and the target, shrunk earlier as the partner, gets its
                        // saved packet sizes back.
                        if (deviceToAdjust.ConnectionPriority == ConnectionPriority.LowPowerIso)
                        {
                            Logger.Debug($"deviceToAdjust: Setting prio: {ConnectionPriority.High} to connection handle: {deviceToAdjust.ConnectionHandle}");
                            deviceToAdjust.ConnectionPriority = ConnectionPriority.High;

                            await UpdatePacketLengthToLastSaved(deviceToSetPrio.ConnectionHandle, cancellationToken);
                        }

                        break;

                    default:
                        throw new ArgumentException("SetConnectionThroughputModeAsync: Unrecognised connection priority.");
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug($"Total number of devices: {_devices.Count}");

                    foreach (var item in _devices)
                    {
                        Logger.Debug(item);
                    }
                }

                // 0 is returned after every case that completes without throwing, including a High
                // request that changed nothing.
                return 0;
            }
            finally
            {
                _asyncLock.Release();
            }
        }

        /// <summary>
        /// CSS requires that at least one connection parameter min/max pair 
        /// aligns with the CSS interval
        /// </summary>
        /// <param name="parms"></param>
        /// <exception cref="ArgumentException">Min/max connection intervals in parameters must align with connection strict scheduling</exception>
        public void ValidateConnectionParameters(CreateConnectionParameters parms)
        {
            // Converts the full CSS cycle to connection interval units of 1.25 ms; for example 8
            // slots of 1250 µs give 10000 µs, 10 ms and 8 units. Only values fixed at construction
            // are read, so no lock is taken.
            float totalInterval = (float)(SlotPeriodUs * NumberOfSlots) / 1000 / 1.25f;

            // Each PHY given must have a min to max range containing the CSS interval, so in the
            // example a range of 8 to 8 passes; a null PHY is not checked.
            if (parms.Phy1M != null)
            {
                if (parms.Phy1M.ConnIntervalMin > totalInterval || parms.Phy1M.ConnIntervalMax < totalInterval)
                {
                    throw new ArgumentException($"CSS Connection interval {totalInterval} and min/max connection intervals passed to connect function must align.");
                }
            }

            if (parms.Phy2M != null)
            {
                if (parms.Phy2M.ConnIntervalMin > totalInterval || parms.Phy2M.ConnIntervalMax < totalInterval)
                {
                    throw new ArgumentException($"CSS Connection interval {totalInterval} and min/max connection intervals passed to connect function must align.");
                }
            }     
        }

        /// <summary>
        /// <see cref="IConnectionStrictScheduling" />
        /// </summary>
        public async Task OnCssSlotChange(object sender, CssSlotChangeEventArgs eventArgs, CancellationToken cancellationToken)
        {
            Logger.Debug("OnCssSlotChange: {0}", eventArgs.ToString());

            // Waits without the token so a queued slot confirmation is not dropped by
            // cancellation.
            await _asyncLock.WaitAsync().ConfigureAwait(false);

            try
            {
                CSSDevice device = null;
                device = _devices.Find(x => x.ConnectionHandle == eventArgs.ConnectionHandle);

                if (device != null)
                {
                    Logger.Debug($"OnCssSlotChange: Requested slot: {device.CurrentSlotIndex}, actual slot: {eventArgs.SlotIndex} => {(device.CurrentSlotIndex == eventArgs.SlotIndex ? "CORRECT" : "WRONG")}");

                    // Only an exact match clears SetSlotInProgress; a mismatch leaves it set, so
                    // SetConnectionSlotAsync skips later requests for this device.
                    if (device.CurrentSlotIndex == eventArgs.SlotIndex)
                        device.SetSlotInProgress = false;
                    else
                        Logger.Error($"OnCssSlotChange: Requested slot: {device.CurrentSlotIndex}, currently set slot: {eventArgs.SlotIndex}");
                }
                else
                    Logger.Error($"OnCssSlotChange: No device with connection handle: {eventArgs.ConnectionHandle}");

                // The load balancer is refreshed on every event, including ones for unknown
                // handles or wrong slots.
                UpdateLoadBalancer();
            }
            finally
            {
                _asyncLock.Release();
            }
        }

        /// <summary>
        /// <see cref="IConnectionStrictScheduling" />
        /// </summary>
        public string CssDeviceInfoToString(ConnectionHandle connectionHandle)
        {
            // Reads the list without the lock and returns null for an unknown handle.
            CSSDevice foundDevice = _devices.Find(x => x.ConnectionHandle == connectionHandle);

            if (foundDevice != null)
                return foundDevice.ToString();
            else
                return null;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Lists the slot layout, the next slot indexes and the per-class limits and counts on
            // separate lines.
            sb.Append($"CSS config:\r\n" +
                      $"\tSlotPeriodUs: {SlotPeriodUs}, NumberOfSlots: {NumberOfSlots},\r\n" +
                      $"\t_totalLowPrioritySlots: {_totalLowPrioritySlots}, _totalHighPrioritySlots: {_totalHighPrioritySlots},\r\n" +
                      $"\t_currentLowPrioritySlotIndex: {_currentLowPrioritySlotIndex}, _currentHighPrioritySlotIndex: {_currentHighPrioritySlotIndex},\r\n" +
                      $"\t_maxNumberOfHighPriorityDevices: {_maxNumberOfHighPriorityDevices}, _maxNumberOfLowPriorityDevices: {_maxNumberOfLowPriorityDevices},\r\n" +
                      $"\t_currentNumberOfHighPriorityDevices: {_currentNumberOfHighPriorityDevices}, _currentNumberOfLowPriorityDevices: {_currentNumberOfLowPriorityDevices}\r\n");

            return sb.ToString();
        }
        public void Dispose()
        {
            // The event source is read before the semaphore is disposed, and the handler, which
            // waits on that semaphore, is then detached from the HCI layer.
            IHciEvents hciEvents = _hciLayer?.HciEvents;

            _asyncLock.Dispose();

            if (hciEvents != null)
            {
                hciEvents.OnLeDataLengthChange -= HciEvents_OnLeDataLengthChange;
            }
        }
    }
}
