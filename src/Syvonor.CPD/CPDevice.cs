/*
 * Wraps one enumerated USB BLE dongle as a host device. InitializeAsync validates the dongle,
 * opens it, builds the host stack through the injected factory, sets the local random address,
 * starts the GATT server, and wires up the scanner and event handlers; only then is the instance
 * marked initialized. Most public operations call EnsureInitialized and then send HCI commands
 * through the controller; VerifySuccess turns a failed response into a CPDException. HCI and CoC
 * timeouts sit in dictionaries that can only be edited before initialization, because
 * BuildNibelungOptions copies them into the stack once. Resolving-list changes run with scanning
 * paused. Dispose and a failed InitializeAsync both tear down through CloseDown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privevex.NLWSMAPI;
using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LeConnect;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.CPD.Device;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Factory;
using Syvonor.CPD.GATT;
using Syvonor.CPD.Helpers;
using Syvonor.CPD.Internal;
using Syvonor.Domain;
using Syvonor.HCI;
using Syvonor.Logging;
using Syvonor.NoahLink;

namespace Syvonor.CPD
{
    /// <summary>
    /// The BLE host on one enumerated NoahLINK Wireless: InitializeAsync opens the dongle and builds
    /// the host stack over it (ICPDNibelungFactory, NibelungAbstractFactory); scanning runs through
    /// the DeviceScanner and the extender, the devices found and made live in the
    /// ScannedDeviceRepository and UserCreatedDevices, and connected ones in DeviceAccess, which the
    /// GATT server reads through GattAttributeAccess. Dispose closes the stack and the dongle.
    /// </summary>
    public class CPDevice : ICPDeviceEx, ICPDExenderHost
    {
        #region Data Members

        /// <summary>
        /// The dongle as found on the bus. InitializeAsync casts it to IEnumeratedDeviceEx to open
        /// the USB device and switch the LEDs to BLE mode. CloseDown casts it again to switch the
        /// LEDs back before closing.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IEnumeratedDevice _enumeratedDevice;

        /// <summary>
        /// Does the validation, builds the stack and creates the extender. The one-argument
        /// constructor supplies DefaultCPDNibelungFactory, and tests or callers can inject another.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ICPDNibelungFactory _nibelungFactory;

        /// <summary>
        /// Devices found by scanning. It also hands out the device ids used for devices created by
        /// hand, backs ScannedDevices, and is searched first by FindOrCreateBleDevice.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ScannedDeviceRepository _scannedDeviceRepository;

        /// <summary>
        /// Devices built through CreateBleDevice and CreateFromBleDevice. FindOrCreateBleDevice
        /// searches them after the scanned ones, the USB handler marks them on unplug and plug, and
        /// CloseDown disposes them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly UserCreatedDevices _userCreatedDevices;

        /// <summary>
        /// Built with this instance as argument, so that every device it creates can reach back to
        /// the CPDevice that owns it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ICpdInternalFactory _internalFactory;

        /// <summary>
        /// HCI timeouts per opcode, given to the stack when InitializeAsync builds it; an opcode not
        /// listed uses the general HCI response timeout.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Dictionary<CommandOpcode, TimeSpan> _commandStatusTimeouts = new Dictionary<CommandOpcode, TimeSpan>();

        /// <summary>
        /// Command-Completed timeouts per opcode. ConnectionTimeout reads and writes the
        /// LeExtendedCreateConnection entry of this dictionary.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Dictionary<CommandOpcode, TimeSpan> _commandCompletedTimeouts = new Dictionary<CommandOpcode, TimeSpan>();

        /// <summary>
        /// CoC timeouts per command type. BuildNibelungOptions reads only the Send and Disconnect
        /// entries when it builds the stack options.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Dictionary<CoCCommandType, TimeSpan> _coCTimeouts = new Dictionary<CoCCommandType, TimeSpan>();

        /// <summary>
        /// Identities whose IRK was put on the controller's resolving list, kept in step with the
        /// controller by the resolving-list methods. Every access locks the list object itself,
        /// since scan callbacks and API calls can run on different threads.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly List<DeviceIdentity> _deviceIdentityList = new List<DeviceIdentity>();

        /// <summary>
        /// Local mirror of the controller's whitelist, changed only after the controller accepted
        /// the change. UpdateWhitelist locks it and derives the scanner's UsingWhitelist flag from
        /// its count.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly HashSet<Address> _whitelist = new HashSet<Address>();

        /// <summary>
        /// The registry of connected devices. The DeviceAccess setter replaces it and restarts the
        /// GATT server when initialized; the data-length handler and CloseDown look devices up
        /// through it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IDeviceAccess _deviceAccess;

        /// <summary>
        /// The opened USB device. It is assigned before the stack is built, so CloseDown can close
        /// it even when building the stack fails.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Syvonor.Core.Device.IDevice _device;

        /// <summary>
        /// The host stack built by InitializeAsync. It is null before initialization and after
        /// CloseDown, which is why GattServer uses a null-conditional read.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private INibelungAbstractFactory _factory;

        /// <summary>
        /// The stack's controller, the route for every HCI command in this class. It is nulled
        /// together with _factory in CloseDown.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IBleHostController _controller;

        /// <summary>
        /// Scan extender made by the factory for this stack and handed to the DeviceScanner.
        /// CloseDown disposes it after the scanner.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICPDExtender _extender;

        /// <summary>
        /// Created only in InitializeAsync and nulled by CloseDown. Stop, pause, resume and wait
        /// therefore do nothing, or return a neutral value, before initialization or after
        /// disposal.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DeviceScanner _scanner;

        /// <summary>
        /// Created lazily on the first GetNLWSMAPI call over the stack's communicator and dropped
        /// by CloseDown, so each initialization gets a fresh one.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private NLWSMAPI _nlwsmApi;

        /// <summary>
        /// PIC firmware version read during InitializeAsync. NeedFirmwareVersionAsync reads it
        /// again from the device when it is still null and caches what it gets.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Version _firmwareVersion;

        /// <summary>
        /// The address passed to InitializeAsync. When it is non-null, SetLocalAddressAsync uses it
        /// in preference to the controller's own address.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AddressWithoutType _staticRandomAddress;

        /// <summary>
        /// The local IRK, copied on the way in and again by GetIrk on the way out, so no caller can
        /// change the stored key. Its presence drives IsUsingIrk and enables
        /// SetRandomRpaFromIrkAsync.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte[] _irk;

        /// <summary>
        /// The random address the controller last accepted. Only SetRandomAddressAsync writes it,
        /// and only after a successful response; GetLocalBluetoothAddressAsync returns it without
        /// asking the controller.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Address _localAddress;

        /// <summary>
        /// Minimum lifetime of a resolvable private address made by SetRandomRpaFromIrkAsync. Null
        /// turns reuse off, so every call generates a new address.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TimeSpan? _initiatorAddressRolloverFrequency;

        /// <summary>
        /// Local time at which the current resolvable private address was set; compared with
        /// DateTime.Now against the rollover frequency.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime _initiatorAddressCreated;

        /// <summary>
        /// Cap on high-priority connections that CanCreateConnection checks; it starts at the
        /// stack's maximum and SetConnectionPolicyAsync changes it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _maxHighPriorityConnections = HciConsts.MaxNumberOfHighPriorityConnections;

        /// <summary>
        /// Cap on low-priority connections, unlimited until SetConnectionPolicyAsync sets a count.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _maxLowPriorityConnections = int.MaxValue;

        /// <summary>
        /// Cap in milliseconds on the shortest connection interval a connect may ask for; null
        /// means no cap.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float? _maxConnectionIntervalMs;

        /// <summary>
        /// Set once ConfigureCSSAsync succeeds. It gates EnableCSSAsync and makes GetMaxCeLength
        /// derive the event length from the CSS slot period.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _cssConfigured;

        /// <summary>
        /// Last Tx power level the controller accepted. ConfigureCSSAsync sends it again after new
        /// slot timing.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TxPowerLeveldBm _txPowerLevel = TxPowerLeveldBm.Default;

        /// <summary>
        /// Set by Dispose after CloseDown has run. EnsureNotDisposed checks it, and both
        /// EnsureInitialized and InitializeAsync call that check.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _disposed;

        /// <summary>
        /// Fetched from LogManager on each access instead of being stored in a static field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<CPDevice>();

        #endregion

        #region Events

        /// <summary>
        /// Raised when the bus monitor reports an unplug, after every known device is marked
        /// disconnected and the scan is stopped; handlers are awaited.
        /// </summary>
        public event AsyncEventHandler<USBDisconnectEventArgs> OnUSBDisconnect;
        /// <summary>
        /// Raised on a plug event, after the known devices are marked connected again; handlers are
        /// awaited.
        /// </summary>
        public event AsyncEventHandler<USBResumeEventArgs> OnUSBResume;
        /// <summary>
        /// Raised fire-and-forget on an HCI hardware error, carrying a UTF-8 text that names the
        /// error code.
        /// </summary>
        public event AsyncEventHandler<BleHardwareErrorEventArgs> OnBleHardwareError;
        /// <summary>
        /// Raised fire-and-forget for each advertising report, carrying the repository's update for
        /// that report.
        /// </summary>
        public event AsyncEventHandler<ScannedDeviceUpdateEventArgs> OnScannedDevicesUpdates;
        /// <summary>
        /// Raised and awaited when a scan ends for good; a pause does not raise it.
        /// </summary>
        public event AsyncEventHandler<ScanStoppedEventArgs> OnScanStopped;
        /// <summary>
        /// Raised after a scan timeout has stopped the scan, from a background task that is
        /// separate from the event dispatch.
        /// </summary>
        public event AsyncEventHandler OnScanTimeout;

        #endregion

        #region Constructors

        /// <summary>
        /// Uses DefaultCPDNibelungFactory for validation, stack building and the extender.
        /// </summary>
        public CPDevice(IEnumeratedDevice enumeratedDevice)
            : this(enumeratedDevice, new DefaultCPDNibelungFactory())
        {
        }

        /// <summary>
        /// The factory validates the dongle, builds its host stack and the scan extender.
        /// </summary>
        public CPDevice(IEnumeratedDevice enumeratedDevice, ICPDNibelungFactory nibelungFactory)
        {
            _enumeratedDevice = enumeratedDevice ?? throw new ArgumentNullException(nameof(enumeratedDevice));
            _nibelungFactory = nibelungFactory ?? throw new ArgumentNullException(nameof(nibelungFactory));

            // The internal factory needs this instance, so it is created before the repository
            // that is built on top of it.
            _internalFactory = new CpdInternalFactory(this);
            _scannedDeviceRepository = new ScannedDeviceRepository(_internalFactory);
            _userCreatedDevices = new UserCreatedDevices();
            _deviceAccess = new DeviceAccess();

            // ScannedDevices is a view over the repository's list; clearing it or removing an item
            // goes straight to the repository.
            ScannedDevices = new DeviceCollection(_scannedDeviceRepository.ScannedDevices,
                _scannedDeviceRepository.ClearDeviceLists, _scannedDeviceRepository.RemoveItem);

            // Seeds the timeout dictionaries with defaults. IsInitialized is still false here, so
            // the guard inside the call passes.
            SetHciCommandTimeoutsToDefault();

            Logger.Debug("Instantiating {0}({1})", GetType().Name, enumeratedDevice.Win32DevicePath);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The time the controller is given to establish a connection: the Command-Completed
        /// timeout of LE Extended Create Connection. Like the other HCI timeouts it is handed to the
        /// stack by InitializeAsync.
        /// </summary>
        public TimeSpan ConnectionTimeout
        {
            // Example: after the defaults are set, the entry holds
            // DefaultCreateConnectionCommandCompleteTimeout. Only a SetHciCommandTimeout call for
            // that opcode with a null completed timeout removes the entry and brings back the
            // general HCI default.
            get => _commandCompletedTimeouts.TryGetValue(CommandOpcode.LeExtendedCreateConnection, out var timeout)
                ? timeout
                : NibelungOptionsDefaults.GetDefaultHciResponseTimeout();
            set
            {
                // The range check runs before the initialized check, so an out-of-range value is
                // reported as such even after InitializeAsync.
                if (!ParameterValidators.ValidateConnectionTimeout(value))
                    throw new ArgumentOutOfRangeException(nameof(value), value,
                        $"Valid range is {CpdInternalConsts.Connect.ConnectionTimeoutMin} - {CpdInternalConsts.Connect.ConnectionTimeoutMax}");

                EnsureNotInitializedForTimeouts();
                // This is the same entry that SetHciCommandTimeoutEx and SetHciCommandTimeout
                // write, so whichever call runs last before initialization wins.
                _commandCompletedTimeouts[CommandOpcode.LeExtendedCreateConnection] = value;
            }
        }

        public DeviceCollection ScannedDevices { get; }

        /// <summary>
        /// False before initialization and after CloseDown, because the scanner is null then.
        /// </summary>
        public bool IsScanning => _scanner != null && _scanner.IsScanning;

        public IEnumeratedDevice EnumeratedDevice => _enumeratedDevice;

        public object Tag { get; set; }

        public bool IsInitialized { get; private set; }

        public bool IsUsingIrk => _irk != null;

        /// <summary>
        /// Null until InitializeAsync has built the stack, and again after CloseDown.
        /// </summary>
        public IGattServer GattServer => _factory?.GattServer;

        /// <summary>
        /// The registry of connected devices; the GATT server reads the connected clients through
        /// it, so a new registry restarts the server with it.
        /// </summary>
        public IDeviceAccess DeviceAccess
        {
            get => _deviceAccess;
            set
            {
                _deviceAccess = value ?? throw new ArgumentNullException(nameof(value));

                // Before initialization the new registry is only stored. InitializeAsync starts
                // the server with whatever _deviceAccess holds at that moment.
                if (IsInitialized)
                    GattServer.StartServer(new GattAttributeAccess(GattServer, _deviceAccess));
            }
        }

        /// <summary>
        /// When a final scan stop happened last; a pause does not count.
        /// </summary>
        internal DateTime LastScanStop { get; private set; }

        #endregion

        #region Initialization

        /// <summary>
        /// No static address and no IRK: the controller's own address is set as the random address.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            await InitializeAsync(null, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A static random address with no IRK.
        /// </summary>
        public async Task InitializeAsync(AddressWithoutType staticRandomAddress, CancellationToken cancellationToken = default)
        {
            await InitializeAsync(staticRandomAddress, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// An IRK only; the controller's own address becomes the random address.
        /// </summary>
        public async Task InitializeAsync(byte[] irk, CancellationToken cancellationToken = default)
        {
            await InitializeAsync(null, irk, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the dongle's firmware, opens it, builds and starts the host stack (HCI start-up
        /// included) and sets the local address: the static random address given, else the
        /// dongle's own address. With an IRK the controller makes resolvable private addresses from
        /// it.
        /// </summary>
        public async Task InitializeAsync(AddressWithoutType staticRandomAddress, byte[] irk, CancellationToken cancellationToken = default)
        {
            // Only whether an IRK was given is logged, never its bytes.
            ApiLoggingHelpers.LogApiCall(Logger, "CPD InitializeAsync(staticRandomAddress: {0}, irk: {1})",
                staticRandomAddress?.AddressBytesAsString() ?? "<none>", irk == null ? "<none>" : "<set>");

            EnsureNotDisposed();

            if (IsInitialized)
                throw new InvalidOperationException("CPD is already initialized");

            // The IRK and address checks run before any I/O with the dongle, so a bad argument
            // leaves the device untouched.
            if (irk != null)
                Helpers.ValidationHelpers.CheckValidIrk(irk);

            // The bytes are judged as a random address, and any kind other than static random is
            // refused, resolvable or non-resolvable private included.
            if (staticRandomAddress != null && !Address.FromAddress(staticRandomAddress, AddressType.Random).IsStaticRandomAddress)
                throw new ArgumentException("Must be a static random address", nameof(staticRandomAddress));

            // Validation runs before the USB device is opened. An invalid result is mapped to a
            // CPDException message, and nothing has to be closed yet.
            var validateResult = await _nibelungFactory.ValidateEnumeratedDeviceAsync(_enumeratedDevice, cancellationToken).ConfigureAwait(false);
            if (validateResult != ValidateDeviceResult.IsValid)
                throw new CPDException(Mappers.MapInvalidReason(validateResult));

            // Caches the firmware version for NeedFirmwareVersionAsync; it stays null when the
            // device info or its PIC info is missing.
            var deviceInfo = await _enumeratedDevice.DeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            _firmwareVersion = deviceInfo?.PicInfo?.Version;

            // The enumerated device must also implement IEnumeratedDeviceEx. Otherwise this cast
            // throws InvalidCastException before anything is opened.
            var enumeratedDeviceEx = (IEnumeratedDeviceEx)_enumeratedDevice;
            var device = enumeratedDeviceEx.GetUsbDevice();
            // A USB device that is already initialized is reused as it is.
            if (!device.IsInitialized)
                device.Initialize();
            // Stored before the try block, so CloseDown closes it after any later failure.
            _device = device;

            // Any exception from here on runs CloseDown and is rethrown, leaving the instance
            // uninitialized but not disposed.
            try
            {
                // The timeouts are copied into the options at this point, which is why they are
                // frozen once IsInitialized is true.
                _factory = _nibelungFactory.GetNibelungFactory(_device, BuildNibelungOptions());
                _factory.Start();
                _controller = _factory.Controller;

                // A false result, unlike an exception from the call, is turned into a CPDException
                // here and still goes through the catch block and its CloseDown.
                if (!await _controller.ConnectAndInitializeAsync(cancellationToken).ConfigureAwait(false))
                    throw new CPDException("The BLE controller of the NoahLINK Wireless could not be initialized");

                // Stored only once the controller is up, because SetLocalAddressAsync reads them.
                // The IRK is copied, so later changes to the caller's array have no effect.
                _staticRandomAddress = staticRandomAddress;
                _irk = irk?.ToArray();

                // Needs the controller. If the controller address cannot be read, initialization
                // fails and everything is torn down.
                await SetLocalAddressAsync(cancellationToken).ConfigureAwait(false);

                // Starts with the registry held at this point; assigning DeviceAccess later
                // restarts the server.
                _factory.GattServer.StartServer(new GattAttributeAccess(_factory.GattServer, _deviceAccess));

                // The scanner takes this instance for two of its parameters, plus the extender.
                // Its found and timeout callbacks route back to the handlers below.
                _extender = _nibelungFactory.CreateExtender(_factory, this);
                _scanner = new DeviceScanner(this, this, _extender)
                {
                    OnScanDeviceFound = OnScanDeviceFoundAsync,
                    OnScanTimeout = OnScanTimeoutAsync
                };

                // These HCI handlers are removed again in CloseDown, before the stack is disposed.
                _controller.HciEvents.OnHardwareError += HciEventsOnHardwareErrorAsync;
                _controller.HciEvents.OnLeDataLengthChange += HciEventsOnLeDataLengthChangeAsync;

                // Attached only after _scanner exists, because the unplug handler stops the scan
                // through it.
                _factory.AirLinkBusManager.OnAirLinkUSBEvent += AirLinkBusManagerOnUsbEventAsync;
                // A monitor that fails to start is only logged; initialization carries on without
                // unplug reports.
                if (!_factory.AirLinkBusManager.StartMonitor(BusMonitorFlags.AllEvents | BusMonitorFlags.MonitorAirLink))
                    Logger.Warn("USB monitor not started: USB disconnects will not be reported");

                // Switches the LEDs to BLE mode; CloseDown switches them back to legacy mode
                // before closing the USB device.
                enumeratedDeviceEx.EnableLedsBle(_controller.Hci);

                // Set last, so no method guarded by EnsureInitialized can run against a half-built
                // stack.
                IsInitialized = true;
            }
            catch (Exception)
            {
                // Tears down whatever had been built so far; CloseDown checks each part for null
                // before touching it.
                CloseDown();
                throw;
            }

            Logger.Debug("CPD initialized: {0} (firmware {1})", _localAddress, _firmwareVersion);
        }

        /// <summary>
        /// Default options with the HCI timeouts set through this device.
        /// </summary>
        private NibelungOptions BuildNibelungOptions()
        {
            // Example: after SetHciCommandTimeoutsToDefault, each controller-only opcode plus
            // LeExtendedCreateConnection and ReadRemoteVersionInfo gets both stage timeouts, while
            // ReadRSSI and LeSetDataLength get only a Command-Completed timeout. Other opcodes
            // keep the builder's general default.
            var builder = new NibelungOptionsBuilder();

            foreach (var timeout in _commandStatusTimeouts)
                builder.SetHciCommandStatusTimeout(timeout.Value, timeout.Key);

            foreach (var timeout in _commandCompletedTimeouts)
                builder.SetHciCommandCompleteTimeout(timeout.Value, timeout.Key);

            // A CoC timeout is passed only when it was set; otherwise the builder's own value
            // stays.
            if (_coCTimeouts.TryGetValue(CoCCommandType.Send, out var sendTimeout))
                builder.WithCoCSendTimeout(sendTimeout);

            if (_coCTimeouts.TryGetValue(CoCCommandType.Disconnect, out var disconnectTimeout))
                builder.WithCoCDisconnectTimeout(disconnectTimeout);

            return builder.Build();
        }

        /// <summary>
        /// Lets the extender check the state through the host interface and get the same exceptions
        /// the public API throws.
        /// </summary>
        void ICPDExenderHost.EnsureInitialized()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Disposal is checked first, so a disposed instance reports ObjectDisposedException
        /// instead of "not initialized".
        /// </summary>
        private void EnsureInitialized()
        {
            EnsureNotDisposed();

            if (!IsInitialized)
                throw new InvalidOperationException("CPD is not initialized. Call InitializeAsync first");
        }

        private void EnsureNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CPDevice));
        }

        #endregion

        #region HCI and CoC timeouts

        /// <summary>
        /// Unlike SetHciCommandTimeoutEx, a null timeout here removes that stage's entry for each
        /// opcode, so it falls back to the general HCI default.
        /// </summary>
        public void SetHciCommandTimeout(HciCommandType hciCommand, TimeSpan? commandStatusTimeout, TimeSpan? commandCompletedTimeout)
        {
            // Both values are validated before anything changes, so a bad completed timeout leaves
            // the status timeout unapplied as well.
            ValidateTimeout(commandStatusTimeout, CpdInternalConsts.HciCommands.MinHciTimeoutAllowed, CpdInternalConsts.HciCommands.MaxHciTimeoutAllowed, nameof(commandStatusTimeout));
            ValidateTimeout(commandCompletedTimeout, CpdInternalConsts.HciCommands.MinHciTimeoutAllowed, CpdInternalConsts.HciCommands.MaxHciTimeoutAllowed, nameof(commandCompletedTimeout));
            EnsureNotInitializedForTimeouts();

            // ControllerOnlyCommands expands to every registered opcode flagged as
            // controller-only. Any other command type maps through ToCommandOpcode, which yields a
            // sequence of opcodes handled the same way.
            var opcodes = hciCommand == HciCommandType.ControllerOnlyCommands
                ? CommandOpcode.GetRegisteredOpcodes().Where(o => o.ControllerOnlyCommand)
                : hciCommand.ToCommandOpcode();

            foreach (var opcode in opcodes)
            {
                SetOrClear(_commandStatusTimeouts, opcode, commandStatusTimeout);
                SetOrClear(_commandCompletedTimeouts, opcode, commandCompletedTimeout);
            }
        }

        /// <summary>
        /// Here a null timeout leaves that stage of the opcode as it is.
        /// </summary>
        public void SetHciCommandTimeoutEx(CommandOpcode commandOpcode, TimeSpan? commandStatusTimeout, TimeSpan? commandCompletedTimeout)
        {
            if (commandOpcode == null)
                throw new ArgumentNullException(nameof(commandOpcode));

            ValidateTimeout(commandStatusTimeout, CpdInternalConsts.HciCommands.MinHciTimeoutAllowed, CpdInternalConsts.HciCommands.MaxHciTimeoutAllowed, nameof(commandStatusTimeout));
            ValidateTimeout(commandCompletedTimeout, CpdInternalConsts.HciCommands.MinHciTimeoutAllowed, CpdInternalConsts.HciCommands.MaxHciTimeoutAllowed, nameof(commandCompletedTimeout));
            EnsureNotInitializedForTimeouts();

            // Example: opcode X with (2 s, null) sets the status timeout to 2 s and keeps whatever
            // completed timeout X already had.
            if (commandStatusTimeout.HasValue)
                _commandStatusTimeouts[commandOpcode] = commandStatusTimeout.Value;

            if (commandCompletedTimeout.HasValue)
                _commandCompletedTimeouts[commandOpcode] = commandCompletedTimeout.Value;
        }

        public void SetCoCTimeout(CoCCommandType coCCommand, TimeSpan timeout)
        {
            // The TimeSpan widens to TimeSpan? so the shared validator serves here; a value
            // outside the CoC range throws before anything is stored.
            ValidateTimeout(timeout, CpdInternalConsts.CoCCommands.MinCoCTimeoutAllowed, CpdInternalConsts.CoCCommands.MaxCoCTimeoutAllowed, nameof(timeout));
            EnsureNotInitializedForTimeouts();

            _coCTimeouts[coCCommand] = timeout;
        }

        /// <summary>
        /// Takes the current values of CpdInternalConsts.HciCommands, which can change at run time.
        /// </summary>
        public void SetHciCommandTimeoutsToDefault()
        {
            // The constructor calls this too; after InitializeAsync it throws like every other
            // timeout setter.
            EnsureNotInitializedForTimeouts();

            // Clearing first also drops caller-set entries for opcodes that the lines below do not
            // set again, so those fall back to the general default.
            _commandStatusTimeouts.Clear();
            _commandCompletedTimeouts.Clear();

            foreach (var opcode in CommandOpcode.GetRegisteredOpcodes().Where(o => o.ControllerOnlyCommand))
            {
                _commandStatusTimeouts[opcode] = CpdInternalConsts.HciCommands.DefaultCommandStatusTimeoutForNlwOnlyCommands;
                _commandCompletedTimeouts[opcode] = CpdInternalConsts.HciCommands.DefaultCommandCompletedTimeoutForNlwOnlyCommands;
            }

            // These entries are written after the loop, so they win over the controller-only
            // defaults if one of these opcodes is also flagged controller-only.
            _commandStatusTimeouts[CommandOpcode.LeExtendedCreateConnection] = CpdInternalConsts.HciCommands.DefaultCreateConnectionCommandStatusTimeout;
            _commandCompletedTimeouts[CommandOpcode.LeExtendedCreateConnection] = CpdInternalConsts.HciCommands.DefaultCreateConnectionCommandCompleteTimeout;
            _commandStatusTimeouts[CommandOpcode.ReadRemoteVersionInfo] = CpdInternalConsts.HciCommands.DefaultReadRemoteVersionInfoCommandStatusTimeout;
            _commandCompletedTimeouts[CommandOpcode.ReadRemoteVersionInfo] = CpdInternalConsts.HciCommands.DefaultReadRemoteVersionInfoCommandCompleteTimeout;
            _commandCompletedTimeouts[CommandOpcode.ReadRSSI] = CpdInternalConsts.HciCommands.DefaultReadRSSICommandCompleteTimeout;
            _commandCompletedTimeouts[CommandOpcode.LeSetDataLength] = CpdInternalConsts.HciCommands.DefaultSetDataLengthCommandCompleteTimeout;
        }

        /// <summary>
        /// The stack takes its timeouts when InitializeAsync builds it, so they cannot change
        /// afterwards.
        /// </summary>
        private void EnsureNotInitializedForTimeouts()
        {
            if (IsInitialized)
                throw new InvalidOperationException("Timeouts must be set before InitializeAsync");
        }

        private static void ValidateTimeout(TimeSpan? timeout, TimeSpan min, TimeSpan max, string name)
        {
            // A null timeout passes, meaning no value for that stage. Both bounds are inclusive:
            // exactly min or max is accepted.
            if (timeout.HasValue && (timeout.Value < min || timeout.Value > max))
                throw new ArgumentOutOfRangeException(name, timeout.Value, $"Valid range is {min} - {max}");
        }

        /// <summary>
        /// Used by SetHciCommandTimeout, where a null value means "back to the general default"
        /// rather than "leave unchanged".
        /// </summary>
        private static void SetOrClear(Dictionary<CommandOpcode, TimeSpan> timeouts, CommandOpcode opcode, TimeSpan? timeout)
        {
            if (timeout.HasValue)
                timeouts[opcode] = timeout.Value;
            else
                timeouts.Remove(opcode);
        }

        #endregion

        #region Device Info, LED and Firmware

        /// <summary>
        /// Goes straight to the enumerated device, so this and the two methods below work before
        /// InitializeAsync and need no stack.
        /// </summary>
        public async Task<ILedControl> GetLEDAsync(CancellationToken cancellationToken = default)
        {
            return await _enumeratedDevice.GetLEDAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<IDeviceInfo> DeviceInfoAsync(CancellationToken cancellationToken = default)
        {
            return await _enumeratedDevice.DeviceInfoAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> NeedsFirmwareUpdateAsync(CancellationToken cancellationToken = default)
        {
            return await _enumeratedDevice.NeedsFirmwareUpdateAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks the PIC firmware version read when the device was initialized.
        /// </summary>
        public async Task NeedFirmwareVersionAsync(Version neededVersion, string missingText, CancellationToken cancellationToken)
        {
            if (neededVersion == null)
                throw new ArgumentNullException(nameof(neededVersion));

            var version = _firmwareVersion;
            // Falls back to reading the device info when initialization has not run or got no
            // version, and caches the value it reads.
            if (version == null)
            {
                var deviceInfo = await _enumeratedDevice.DeviceInfoAsync(cancellationToken).ConfigureAwait(false);
                version = _firmwareVersion = deviceInfo?.PicInfo?.Version;
            }

            // An unknown version counts as too old. Example: with 1.2 needed and 1.1.5 read, 1.1.5
            // < 1.2 holds, so the exception names both versions and the missingText.
            if (version == null || version < neededVersion)
            {
                throw new FirmwareVersionException(
                    $"NoahLINK Wireless firmware version {neededVersion} or higher is needed {missingText} (is version {version?.ToString() ?? "unknown"})");
            }
        }

        public NLWSMAPI GetNLWSMAPI()
        {
            EnsureInitialized();

            // One instance per initialization: later calls return the same object until CloseDown
            // clears it.
            return _nlwsmApi ?? (_nlwsmApi = new NLWSMAPI(_factory.Container.Get<ICommunicator>()));
        }

        internal bool InternalStartPerformanceCounters()
        {
            // Internal; returns the stack's own result for starting the counters.
            EnsureInitialized();

            return _factory.StartPerformanceCounters();
        }

        #endregion

        #region Scanning

        public async Task<ScanStatus> StartScanningAsync(bool once, CancellationToken cancellationToken = default)
        {
            // Only Once is set; every other scan parameter keeps its StartScanParameters default.
            return await StartScanningAsync(new StartScanParameters { Once = once }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ScanStatus> StartScanningAsync(bool once, bool active, CancellationToken cancellationToken = default)
        {
            // Passes CpdConsts.WaitIndefinitely as the timeout, so the scan has no time limit.
            return await StartScanningAsync(new StartScanParameters(once, active, CpdConsts.WaitIndefinitely), cancellationToken).ConfigureAwait(false);
        }

        public async Task<ScanStatus> StartScanningAsync(bool once, TimeSpan duration, CancellationToken cancellationToken = default)
        {
            return await StartScanningAsync(new StartScanParameters { Once = once, Timeout = duration }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ScanStatus> StartScanningAsync(bool once, bool active, TimeSpan duration, CancellationToken cancellationToken = default)
        {
            return await StartScanningAsync(new StartScanParameters(once, active, duration), cancellationToken).ConfigureAwait(false);
        }

        public async Task<ScanStatus> StartScanningAsync(StartScanParameters scanParameters, CancellationToken cancellationToken = default)
        {
            if (scanParameters == null)
                throw new ArgumentNullException(nameof(scanParameters));

            // Logged before the initialized check, so calls on an uninitialized instance still
            // appear in the log.
            ApiLoggingHelpers.LogApiCall(Logger, "CPD StartScanning(once: {0}, active: {1}, timeout: {2})",
                scanParameters.Once, scanParameters.Active, scanParameters.Timeout);

            EnsureInitialized();

            return await _scanner.StartScanningAsync(scanParameters, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing before initialization or after disposal instead of throwing.
        /// </summary>
        public async Task StopScanningAsync(CancellationToken cancellationToken = default)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "CPD StopScanning()");

            if (_scanner != null)
                await _scanner.StopScanningAsync(ScanStopReason.UserStopped, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> PauseScanningAsync(CancellationToken cancellationToken = default)
        {
            // False when there is no scanner, otherwise the scanner's answer; WithScanPausedAsync
            // keeps it as wasScanning.
            return _scanner != null && await _scanner.PauseScanningAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task ResumeScanningAsync(CancellationToken cancellationToken = default)
        {
            // Does nothing when there is no scanner.
            if (_scanner != null)
                await _scanner.ResumeScanningAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<ScanStopReason> WaitForScanAsync(CancellationToken cancellationToken = default)
        {
            // Returns None when there is no scanner, instead of waiting on nothing.
            if (_scanner == null)
                return ScanStopReason.None;

            var waitTask = _scanner.WaitForScanAsync();

            // The scanner's wait cannot be cancelled, so the caller's token ends only this wait.
            await Task.WhenAny(waitTask, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
            // If the token has fired, that wins even when the scan ended at the same moment.
            cancellationToken.ThrowIfCancellationRequested();

            // The wait task has completed at this point, so this await only unwraps its stop
            // reason.
            return await waitTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Own address of scan requests; an active scan with an IRK uses the resolvable variant.
        /// </summary>
        OwnAddressType ICPDExenderHost.OwnAddressType => OwnAddressType.Random;

        void ICPDExenderHost.BeforeScan()
        {
            // Prepares the repository with the controller before each scan; a disposed or
            // uninitialized instance throws instead.
            EnsureInitialized();

            _scannedDeviceRepository.PrepareScan(_controller);
        }

        async Task ICPDExenderHost.AfterScanAsync(bool scanStopFinal, CancellationToken cancellationToken)
        {
            // A pause is no stop for the user: the waiters stay until the scan really ends.
            if (!scanStopFinal)
                return;

            // Local time. WithScanPausedAsync compares it with its own pause time to detect a
            // final stop during its change.
            LastScanStop = DateTime.Now;

            // The reason is read before the stop event is freed.
            var reason = _scanner.LastScanStopReason;
            _scanner.FreeScanStopEvent();

            // Awaited, so AfterScanAsync returns only after all OnScanStopped handlers have
            // finished.
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnScanStopped), OnScanStopped,
                new ScanStoppedEventArgs(reason), InvokeMethodAsync.AwaitAll, cancellationToken).ConfigureAwait(false);
        }

        public ScannedDeviceUpdateEventArgs AddUpdateBleDevice(LeExtendedAdvertisingReport report)
        {
            // Public, so reports can be fed in from outside the scanner; returns the update
            // arguments that the scan event carries.
            return _scannedDeviceRepository.UpdateDeviceScanInfo(report);
        }

        /// <summary>
        /// Runs on the HCI event dispatch, which also carries the answers to commands: the user's
        /// handlers run apart from it, so they can stop the scan or connect.
        /// </summary>
        private async Task<bool> OnScanDeviceFoundAsync(LeExtendedAdvertisingReport report, CancellationToken cancellationToken)
        {
            // The repository is updated before the user event fires, so handlers see the device
            // already in ScannedDevices.
            var args = AddUpdateBleDevice(report);

            await EventHelpers.InvokeUserEventAsync(this, nameof(OnScannedDevicesUpdates), OnScannedDevicesUpdates,
                args, InvokeMethodAsync.FireAndForget, cancellationToken).ConfigureAwait(false);

            // Every report gets false back, whatever the handlers do.
            return false;
        }

        private Task OnScanTimeoutAsync(CancellationToken cancellationToken)
        {
            // The stop sends HCI commands, so it runs apart from the event dispatch.
            Task.Run(async () =>
            {
                try
                {
                    // No token is passed, so neither the stop nor the event depends on the
                    // callback's token once the task runs.
                    await _scanner.StopScanningAsync(ScanStopReason.Timeout, CancellationToken.None).ConfigureAwait(false);

                    await EventHelpers.InvokeUserEventAsync(this, nameof(OnScanTimeout), OnScanTimeout,
                        InvokeMethodAsync.AwaitAll, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Errors are only logged: the returned task has already completed, so nothing
                    // else observes them.
                    Logger.Error(ex, "Error ending the scan on its timeout: {0}", ex.Message);
                }
            });

            // Completes at once, so the event dispatch does not wait for the stop.
            return Task.CompletedTask;
        }

        #endregion

        #region Address Resolution

        public bool IsDeviceOnDeviceIdentityList(DeviceIdentity di)
        {
            if (di == null)
                throw new ArgumentNullException(nameof(di));

            lock (_deviceIdentityList)
            {
                // Matches by address only, so a different identity object for the same peer counts
                // as listed.
                return _deviceIdentityList.Any(d => d.Address == di.Address);
            }
        }

        public List<DeviceIdentity> GetDevicesOnDeviceIdentityList()
        {
            lock (_deviceIdentityList)
            {
                // A copy taken under the lock, so callers can iterate it while the list changes.
                return _deviceIdentityList.ToList();
            }
        }

        public async Task AddToResolvingListAsync(DeviceIdentity di, CancellationToken cancellationToken = default)
        {
            await AddToResolvingListAsync(new[] { di }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Scanning is paused while the list changes and resumed afterwards.
        /// </summary>
        public async Task AddToResolvingListAsync(IEnumerable<DeviceIdentity> di, CancellationToken cancellationToken = default)
        {
            if (di == null)
                throw new ArgumentNullException(nameof(di));

            EnsureInitialized();

            // Materialized once, so the caller's sequence is not enumerated again inside the
            // paused section.
            var identities = di.ToList();
            // Every identity is checked before any is sent, so one bad entry leaves the controller
            // untouched.
            if (identities.Any(d => d == null || d.Address == null || !d.HasIrk))
                throw new ArgumentException("Every identity needs an address and an IRK", nameof(di));

            // Identities are added one by one. If one fails, those added before it stay on the
            // list, and the finally block in WithScanPausedAsync still decides about resuming.
            await WithScanPausedAsync(async () =>
            {
                foreach (var identity in identities)
                    await SetupAddressResolutionAsync(identity, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveFromResolvingListAsync(DeviceIdentity di, CancellationToken cancellationToken = default)
        {
            if (di == null)
                throw new ArgumentNullException(nameof(di));

            EnsureInitialized();

            await WithScanPausedAsync(async () =>
            {
                // The controller is changed first; the local list is updated only after the
                // controller accepted the removal.
                VerifySuccess(await _controller.Hci.LeRemoveDeviceFromResolvingListAsync(ToIdentityAddress(di.Address), cancellationToken).ConfigureAwait(false));

                // Removes every local entry with that address, not only the object passed in.
                RemoveFromDeviceIdentityList(di.Address);
            }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<byte> ReadResolvingListSizeAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            var response = await _controller.Hci.LeReadResolvingListSizeAsync(cancellationToken).ConfigureAwait(false);
            VerifySuccess(response);

            // The controller's own value; the local identity list is not consulted.
            return response.ResolvingListSize;
        }

        public async Task ClearResolvingListAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            await WithScanPausedAsync(async () =>
            {
                // Each identity is flagged off before the list is cleared, so objects held
                // elsewhere see the change.
                VerifySuccess(await _controller.Hci.LeClearResolvingListAsync(cancellationToken).ConfigureAwait(false));

                lock (_deviceIdentityList)
                {
                    foreach (var identity in _deviceIdentityList)
                        identity.IsOnResolvingList = false;

                    _deviceIdentityList.Clear();
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<AddressWithoutType> ReadPeerResolvablePrivateAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken = default)
        {
            if (peerIdentityAddress == null)
                throw new ArgumentNullException(nameof(peerIdentityAddress));

            EnsureInitialized();

            var response = await _controller.Hci.LeReadPeerResolvableAddressAsync(ToIdentityAddress(peerIdentityAddress), cancellationToken).ConfigureAwait(false);
            VerifySuccess(response);

            return response.PeerResolvableAddress;
        }

        public async Task<AddressWithoutType> ReadLocalResolvablePrivateAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken = default)
        {
            if (peerIdentityAddress == null)
                throw new ArgumentNullException(nameof(peerIdentityAddress));

            EnsureInitialized();

            var response = await _controller.Hci.LeReadLocalResolvableAddressAsync(ToIdentityAddress(peerIdentityAddress), cancellationToken).ConfigureAwait(false);
            VerifySuccess(response);

            return response.LocalResolvableAddress;
        }

        /// <summary>
        /// Puts a peer's IRK on the controller's resolving list (with the local IRK, if any), sets
        /// its privacy mode and turns address resolution on, so the controller finds the peer behind
        /// its private addresses. An identity without IRK needs none of it. The caller pauses
        /// scanning.
        /// </summary>
        internal async Task SetupAddressResolutionAsync(DeviceIdentity deviceIdentity, CancellationToken cancellationToken)
        {
            // Identities that cannot be resolved are skipped silently here; the public add path
            // has already rejected them with an exception.
            if (deviceIdentity == null || deviceIdentity.Address == null || !deviceIdentity.HasIrk)
                return;

            bool listed;
            lock (_deviceIdentityList)
            {
                // Both checks must hold. An identity that is flagged but not in the list, or in
                // the list but not flagged, is sent to the controller again.
                listed = deviceIdentity.IsOnResolvingList && _deviceIdentityList.Contains(deviceIdentity);
            }

            if (!listed)
            {
                var identityAddress = ToIdentityAddress(deviceIdentity.Address);

                // An entry for the same peer (an older identity) is replaced by this one.
                if (IsDeviceOnDeviceIdentityList(deviceIdentity))
                {
                    // The removal's response is not checked; only the add below is verified.
                    await _controller.Hci.LeRemoveDeviceFromResolvingListAsync(identityAddress, cancellationToken).ConfigureAwait(false);
                    RemoveFromDeviceIdentityList(deviceIdentity.Address);
                }

                // When no local IRK was given, a new array of IdentityResolvingKeyLenBytes fills
                // the local key slot of the command.
                VerifySuccess(await _controller.Hci.LeAddDeviceToResolvingListAsync(identityAddress, deviceIdentity.Irk,
                    _irk ?? new byte[SecurityHelpers.IdentityResolvingKeyLenBytes], cancellationToken).ConfigureAwait(false));

                // The flag and the list entry are set only after the controller accepted the add.
                deviceIdentity.IsOnResolvingList = true;
                lock (_deviceIdentityList)
                {
                    _deviceIdentityList.Add(deviceIdentity);
                }
            }

            // Runs for identities that were already listed too, so each call sends the privacy
            // mode again; a failure is only logged.
            var privacyModeResponse = await _controller.Hci.LeSetPrivacyModeAsync(ToIdentityAddress(deviceIdentity.Address), deviceIdentity.PrivacyMode, cancellationToken).ConfigureAwait(false);
            if (!privacyModeResponse.IsSuccess)
                Logger.Warn("LeSetPrivacyMode({0}, {1}) failed: {2}", deviceIdentity.Address, deviceIdentity.PrivacyMode, privacyModeResponse.StatusMessage);

            // Sent only while the HCI layer reports address resolution as off.
            if (!_controller.Hci.AddressResolutionEnabled)
                VerifySuccess(await _controller.Hci.LeSetAddressResolutionEnableAsync(true, cancellationToken).ConfigureAwait(false));
        }

        private void RemoveFromDeviceIdentityList(Address address)
        {
            lock (_deviceIdentityList)
            {
                foreach (var identity in _deviceIdentityList.Where(d => d.Address == address))
                    identity.IsOnResolvingList = false;

                _deviceIdentityList.RemoveAll(d => d.Address == address);
            }
        }

        /// <summary>
        /// The controller's lists take public or random device addresses.
        /// </summary>
        private static Address ToIdentityAddress(Address address)
        {
            // Example: a public address stays public; any other kind, static random or private, is
            // passed as random.
            return address.IsPublicAddress
                ? Address.FromAddress(address, AddressType.Public)
                : Address.FromAddress(address, AddressType.Random);
        }

        #endregion

        #region Whitelist

        public async Task AddToWhitelistAsync(string address, CancellationToken cancellationToken = default)
        {
            // The text is typed by ToAddress before the controller sees it.
            await AddToWhitelistAsync(ToAddress(address), cancellationToken).ConfigureAwait(false);
        }

        public async Task AddToWhitelistAsync(Address address, CancellationToken cancellationToken = default)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            EnsureInitialized();

            // The local mirror changes only after the controller accepted the add; a failure
            // throws first and leaves the mirror as it was.
            VerifySuccess(await _controller.Hci.LeAddDeviceToWhiteListAsync(address, cancellationToken).ConfigureAwait(false));
            // A set, so adding the same address twice keeps one entry.
            UpdateWhitelist(() => _whitelist.Add(address));
        }

        public async Task ClearWhitelistAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            VerifySuccess(await _controller.Hci.LeClearWhiteListAsync(cancellationToken).ConfigureAwait(false));
            // Emptying the mirror turns whitelist filtering off for later scans.
            UpdateWhitelist(() => _whitelist.Clear());
        }

        public async Task RemoveFromWhitelistAsync(string address, CancellationToken cancellationToken = default)
        {
            await RemoveFromWhitelistAsync(ToAddress(address), cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveFromWhitelistAsync(Address address, CancellationToken cancellationToken = default)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            EnsureInitialized();

            VerifySuccess(await _controller.Hci.LeRemoveDeviceFromWhiteListAsync(address, cancellationToken).ConfigureAwait(false));
            // Removing an address the mirror does not hold leaves it unchanged.
            UpdateWhitelist(() => _whitelist.Remove(address));
        }

        public async Task SetWhitelistAsync(IEnumerable<Address> addresses, CancellationToken cancellationToken = default)
        {
            if (addresses == null)
                throw new ArgumentNullException(nameof(addresses));

            EnsureInitialized();

            // Materialized once, so the controller and the mirror receive the same addresses.
            var list = addresses.ToList();
            var response = await _controller.Hci.SetWhiteListAsync(list, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccess)
                throw new CPDException($"Setting the whitelist failed: {response}");

            // Replaces rather than merges: the mirror ends up holding exactly the given addresses.
            UpdateWhitelist(() =>
            {
                _whitelist.Clear();
                _whitelist.UnionWith(list);
            });
        }

        public async Task SetWhitelistAsync(IEnumerable<string> addresses, CancellationToken cancellationToken = default)
        {
            if (addresses == null)
                throw new ArgumentNullException(nameof(addresses));

            // Each text is typed on its own by ToAddress; a null entry throws
            // ArgumentNullException when the overload above materializes the list.
            await SetWhitelistAsync(addresses.Select(ToAddress), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The token comes first so that the params array can follow. An empty array still reaches
        /// the controller and clears the mirror.
        /// </summary>
        public async Task SetWhitelistAsync(CancellationToken cancellationToken = default, params Address[] addresses)
        {
            await SetWhitelistAsync((IEnumerable<Address>)addresses, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetWhitelistAsync(CancellationToken cancellationToken = default, params string[] addresses)
        {
            await SetWhitelistAsync((IEnumerable<string>)addresses, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Later scans filter on the whitelist while it holds an address.
        /// </summary>
        private void UpdateWhitelist(Action change)
        {
            lock (_whitelist)
            {
                change();
                // Example: removing the last address leaves Count at 0, so later scans stop
                // filtering; _scanner is non-null because every caller passed EnsureInitialized.
                _scanner.UsingWhitelist = _whitelist.Count > 0;
            }
        }

        /// <summary>
        /// A text address has no type: a scanned device with that address gives it, else it is
        /// taken as public.
        /// </summary>
        private Address ToAddress(string address)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            // Parsed as public only to get the bytes; the match compares byte strings and ignores
            // the type.
            var parsed = Address.Parse(address, AddressType.Public);
            var scanned = _scannedDeviceRepository.GetDevices().FirstOrDefault(d => d.ActualAddress.AddressBytesAsString() == parsed.AddressBytesAsString());

            // Example: if a scanned device has the same bytes with a random type, that
            // random-typed address is returned instead of the public parse.
            return scanned?.ActualAddress ?? parsed;
        }

        #endregion

        #region Local Address

        public async Task<Address> SetLocalBluetoothAddressAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            // Applies the InitializeAsync choice again, replacing any RPA or NRPA set in between.
            return await SetLocalAddressAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Connections and scans go out with the random address, so the static random address
        /// given to InitializeAsync, or else the dongle's own address, is set as that.
        /// </summary>
        private async Task<Address> SetLocalAddressAsync(CancellationToken cancellationToken)
        {
            AddressWithoutType addressBytes = _staticRandomAddress;

            if (addressBytes == null)
            {
                var response = await _controller.Hci.ReadBluetoothControllerAddressAsync(cancellationToken).ConfigureAwait(false);
                // A failed read or an invalid address aborts; no other address is tried.
                if (!response.IsSuccess || !response.BdAddr.IsValidAddress())
                    throw new CPDException($"Cannot read the address of the NoahLINK Wireless: {response.StatusMessage}");

                addressBytes = response.BdAddr;
            }

            // The controller's own bytes are typed as random here too, since this is the random
            // address that gets set.
            var address = Address.FromAddress(addressBytes, AddressType.Random);
            await SetRandomAddressAsync(address, cancellationToken).ConfigureAwait(false);

            return address;
        }

        public Task<Address> GetLocalBluetoothAddressAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            // Returns the cached value without asking the controller.
            return Task.FromResult(_localAddress);
        }

        /// <summary>
        /// The dongle's own (public) address, read from the controller; null when it has none.
        /// </summary>
        public async Task<Address> GetLocalPublicBluetoothAddressAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            var response = await _controller.Hci.ReadBluetoothControllerAddressAsync(cancellationToken).ConfigureAwait(false);
            // Unlike SetLocalAddressAsync, a failed read gives null instead of an exception.
            if (!response.IsSuccess || !response.BdAddr.IsValidAddress())
                return null;

            // Typed public here, while SetLocalAddressAsync sets the same bytes as a random
            // address.
            return Address.FromAddress(response.BdAddr, AddressType.Public);
        }

        /// <summary>
        /// With a rollover frequency set, the resolvable private address made last is kept until
        /// that time has passed.
        /// </summary>
        public async Task<Address> SetRandomRpaFromIrkAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            if (_irk == null)
                throw new InvalidOperationException("The CPD was not initialized with an IRK");

            // Example: with a 15-minute rollover and an RPA set 10 minutes ago, the current
            // address is returned; at 16 minutes a new one is made. A current address that is not
            // resolvable, such as one from SetRandomNrpaAsync, is replaced whatever its age.
            if (_initiatorAddressRolloverFrequency.HasValue && _localAddress != null && _localAddress.IsResolvablePrivateAddress &&
                DateTime.Now - _initiatorAddressCreated < _initiatorAddressRolloverFrequency.Value)
            {
                return _localAddress;
            }

            // Generated synchronously from the IRK; setting it below is the HCI command.
            var rpa = _controller.GenerateRandomBtAddress(_irk);
            await SetRandomAddressAsync(rpa, cancellationToken).ConfigureAwait(false);
            // The timestamp is taken only after a successful set; a failed set throws and keeps
            // the old time.
            _initiatorAddressCreated = DateTime.Now;

            return rpa;
        }

        public async Task<Address> SetRandomNrpaAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            // An NRPA leaves the rollover timestamp alone, and the next SetRandomRpaFromIrkAsync
            // makes a new RPA because the current address is not resolvable.
            var nrpa = _controller.GenerateNonResolvablePrivateAddress();
            await SetRandomAddressAsync(nrpa, cancellationToken).ConfigureAwait(false);

            return nrpa;
        }

        public void SetInitiatorRandomAddressRolloverFrequency(TimeSpan? frequencyOfInitiatorResolvableAddressChanges)
        {
            // Zero is accepted; then no stored RPA is young enough, so every call generates a new
            // one.
            if (frequencyOfInitiatorResolvableAddressChanges.HasValue && frequencyOfInitiatorResolvableAddressChanges.Value < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(frequencyOfInitiatorResolvableAddressChanges), "Must be positive");

            _initiatorAddressRolloverFrequency = frequencyOfInitiatorResolvableAddressChanges;
        }

        public async Task SetLocalIRK(AddressType type, byte[] irk, CancellationToken cancellationToken = default)
        {
            // The IRK is validated before the initialized check, so a bad key is reported first.
            Helpers.ValidationHelpers.CheckValidIrk(irk);
            EnsureInitialized();

            await NeedFirmwareVersionAsync(CpdInternalConsts.FirmwareVersions.VersionNeededToSetLocalIRK, "in order to set the local IRK", cancellationToken).ConfigureAwait(false);

            // Leaves _irk unchanged, so IsUsingIrk and RPA generation here are unaffected.
            VerifySuccess(await _controller.Hci.SetVSSLocalIRK(type, irk, cancellationToken).ConfigureAwait(false));
        }

        internal byte[] GetIrk()
        {
            // Returns a copy, or null when no IRK was given.
            return _irk?.ToArray();
        }

        private async Task SetRandomAddressAsync(Address address, CancellationToken cancellationToken)
        {
            var response = await _controller.Hci.LeSetRandomAddressAsync(address, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccess)
                throw new CPDException($"Cannot set the local address {address}: {response.StatusMessage}");

            // Updated only on success, so a failed set keeps the previous address.
            _localAddress = address;
        }

        #endregion

        #region Connection Policy, CSS and Controller Settings

        public async Task SetConnectionPolicyAsync(int numberOfHighPriorityConnections, int numberOfLowPriorityConnections, CancellationToken cancellationToken = default)
        {
            // Passes NaN, which also clears any interval cap set earlier.
            await SetConnectionPolicyAsync(numberOfHighPriorityConnections, numberOfLowPriorityConnections, float.NaN, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A NaN maxConnectionIntervalMs leaves the interval uncapped.
        /// </summary>
        public async Task SetConnectionPolicyAsync(int numberOfHighPriorityConnections, int numberOfLowPriorityConnections, float maxConnectionIntervalMs, CancellationToken cancellationToken = default)
        {
            if (numberOfHighPriorityConnections < 0 || numberOfHighPriorityConnections > HciConsts.MaxNumberOfHighPriorityConnections)
                throw new ArgumentOutOfRangeException(nameof(numberOfHighPriorityConnections), $"Valid range is 0 - {HciConsts.MaxNumberOfHighPriorityConnections}");

            if (numberOfLowPriorityConnections < 0)
                throw new ArgumentOutOfRangeException(nameof(numberOfLowPriorityConnections), "Must be positive");

            if (!float.IsNaN(maxConnectionIntervalMs) && maxConnectionIntervalMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxConnectionIntervalMs), "Must be positive");

            // Example: 1 high plus 2 low is 3, so the firmware gate runs; 1 plus 1 skips it.
            if (numberOfHighPriorityConnections + numberOfLowPriorityConnections > 2)
                await NeedFirmwareVersionAsync(CpdInternalConsts.FirmwareVersions.VersionNeededForMoreThanTwoConnections, "in order to create more than two simultaneously connections", cancellationToken).ConfigureAwait(false);

            // Stored only after every check and the firmware gate have passed. Only connections
            // created afterwards see the new caps, through CanCreateConnection.
            _maxHighPriorityConnections = numberOfHighPriorityConnections;
            _maxLowPriorityConnections = numberOfLowPriorityConnections;
            _maxConnectionIntervalMs = float.IsNaN(maxConnectionIntervalMs) ? (float?)null : maxConnectionIntervalMs;
        }

        internal bool CanCreateConnection(bool highPriority)
        {
            EnsureInitialized();

            // Counts come from the stack's connection list. Example: a high cap of 1 with one
            // high-priority link gives 1 < 1, which is false, so no further high-priority link.
            var connections = highPriority ? _factory.ConnectionList.NumberOfHighPriorityConnections : _factory.ConnectionList.NumberOfLowPriorityConnections;

            return connections < (highPriority ? _maxHighPriorityConnections : _maxLowPriorityConnections);
        }

        /// <summary>
        /// Intervals in 1.25 ms units; the policy's cap applies to the shortest interval asked for.
        /// </summary>
        internal bool CanUseConnectionInterval(bool highPriority, ushort minConnectionInterval, ushort maxConnectionInterval)
        {
            // Reversed bounds are refused outright.
            if (minConnectionInterval > maxConnectionInterval)
                return false;

            // Example: with a 50 ms cap, a minimum of 40 units is 50 ms and passes; 41 units is
            // 51.25 ms and fails.
            return !_maxConnectionIntervalMs.HasValue ||
                   ParameterUnitConverter.ConnIntervalUnitsToMs(minConnectionInterval) <= _maxConnectionIntervalMs.Value;
        }

        /// <summary>
        /// The longest connection event in 0.625 ms units: one CSS slot when CSS is configured, else
        /// the default for the priority.
        /// </summary>
        internal int GetMaxCeLength(bool highPriority)
        {
            // Null-safe when there is no controller, unlike the methods guarded by
            // EnsureInitialized.
            var css = _controller?.Hci.CSS;
            // Example: a 7500 us slot period gives 7500 / 625 = 12 units, unless MinCeLength is
            // larger.
            if (_cssConfigured && css != null)
                return Math.Max(CpdInternalConsts.Connect.MinCeLength, (int)(css.SlotPeriodUs / 625));

            return highPriority ? CpdInternalConsts.Connect.DefaultMaxCeLength : CpdInternalConsts.Connect.LowPriorityMaxCeLength;
        }

        internal int GetAttSendQueueSize(ConnectionHandle connectionHandle)
        {
            EnsureInitialized();

            // Queue size for that link taken from the stack's ATT layer.
            return _controller.Att.GetSendQueueSize(connectionHandle);
        }

        public async Task<TxPowerLeveldBm> SetTxPowerLevelAsync(TxPowerLeveldBm level, CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            // The firmware gate runs before the command, so an old dongle throws
            // FirmwareVersionException without any HCI traffic.
            await NeedFirmwareVersionAsync(CpdInternalConsts.FirmwareVersions.VersionNeededToSetTxPowerLevel, "in order to set the Tx power level", cancellationToken).ConfigureAwait(false);

            VerifySuccess(await _controller.Hci.SetTxPowerLevelAsync(level, cancellationToken).ConfigureAwait(false));
            // Stored only after success, so ConfigureCSSAsync resends the last level the
            // controller accepted.
            _txPowerLevel = level;

            return level;
        }

        public async Task InitializeCSSAsync(uint slotPeriodUs, uint numberOfSlots, ushort maxNumberOfHighPriorityConnections, ushort maxNumberOfLowPriorityConnections, CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            // Creates the CSS on the HCI layer with the stack's data load balancer;
            // ConfigureCSSAsync below requires that it exists.
            _controller.Hci.InitializeCSS(slotPeriodUs, numberOfSlots, maxNumberOfHighPriorityConnections, maxNumberOfLowPriorityConnections,
                _factory.Container.Get<IDataLoadBalancer>());

            // The CSS counts become the connection caps with no interval cap, and then the slot
            // timing is sent.
            await SetConnectionPolicyAsync(maxNumberOfHighPriorityConnections, maxNumberOfLowPriorityConnections, cancellationToken).ConfigureAwait(false);
            await ConfigureCSSAsync(slotPeriodUs, numberOfSlots, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the slot timing, then the Tx power again, since the hardware setting depends on
        /// the timing.
        /// </summary>
        public async Task ConfigureCSSAsync(uint slotPeriodUs, uint numberOfSlots, CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            if (_controller.Hci.CSS == null)
                throw new CPDException("CSS is not initialized. Call InitializeCSSAsync first");

            // Sends the slot timing first, since the Tx power resend below depends on it.
            VerifySuccess(await _controller.Hci.ConfigureCSSAsync(slotPeriodUs, numberOfSlots, cancellationToken).ConfigureAwait(false));
            // Set before the Tx power resend, so CSS counts as configured even if the resend
            // fails.
            _cssConfigured = true;

            await SetTxPowerLevelAsync(_txPowerLevel, cancellationToken).ConfigureAwait(false);
        }

        public async Task EnableCSSAsync(bool enable, CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            // Configured means ConfigureCSSAsync succeeded at least once.
            if (!_cssConfigured)
                throw new CPDException("CSS is not configured. Call InitializeCSSAsync first");

            VerifySuccess(await _controller.Hci.EnableCSSAsync(enable, cancellationToken).ConfigureAwait(false));
        }

        public async Task SetConnectionThroughputModeAsync(IBleDevice highPriorityDevice, ConnectionThroughputMode mode, CancellationToken cancellationToken = default)
        {
            if (highPriorityDevice == null)
                throw new ArgumentNullException(nameof(highPriorityDevice));

            EnsureInitialized();

            var css = _controller.Hci.CSS ?? throw new CPDException("CSS is not initialized. Call InitializeCSSAsync first");

            // Uses the device's current connection handle.
            await css.SetConnectionThroughputModeAsync(highPriorityDevice.ConnectionHandle, mode, cancellationToken).ConfigureAwait(false);
        }

        public string GetCssDeviceInfo(IBleDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            EnsureInitialized();

            // Null when CSS has not been initialized.
            return _controller.Hci.CSS?.CssDeviceInfoToString(device.ConnectionHandle);
        }

        public async Task SetAntennaAsync(Antenna antenna, CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            VerifySuccess(await _controller.Hci.SetAntennaAsync(antenna, cancellationToken).ConfigureAwait(false));
        }

        public async Task SetScanModeAsync(ScanMode mode, CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            // Gated on firmware version before the vendor-specific scan config command is sent.
            await NeedFirmwareVersionAsync(CpdInternalConsts.FirmwareVersions.VersionNeededToSetScanConfig, "in order to set the scan mode", cancellationToken).ConfigureAwait(false);

            VerifySuccess(await _controller.Hci.SetVSScanCfgAsync(mode, cancellationToken).ConfigureAwait(false));
        }

        public async Task LeSetDefaultPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            VerifySuccess(await _controller.Hci.LeSetDefaultPhyAsync(allPhys, txPhys, rxPhys, cancellationToken).ConfigureAwait(false));
        }

        public async Task<LeSupportedFeatures> LeReadLocalSupportedFeaturesAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            var response = await _controller.Hci.LeReadLocalSupportedFeaturesAsync(cancellationToken).ConfigureAwait(false);
            VerifySuccess(response);

            return response.LeFeatures;
        }

        private static void VerifySuccess(CommandResponseBase response)
        {
            // A failed HCI status becomes a CPDException that names the command and its status
            // text.
            if (!response.IsSuccess)
                throw new CPDException($"{response.Command} failed: {response.StatusMessage}");
        }

        #endregion

        #region Connect

        public async Task CancelConnectionAsync(CancellationToken cancellationToken = default)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "CPD CancelConnection()");
            EnsureInitialized();

            // Cancels a pending connect at the controller; its response is not checked here.
            await _controller.Hci.CancelPendingConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(string address, BleAddressType addressType, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout, CancellationToken cancellationToken = default)
        {
            // The string and byte overloads type the address through Mappers.MapBleAddressType and
            // end in the Address overload, which finds or creates the device.
            return await ConnectToBleDeviceAsync(address, addressType, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, (EventHandlerSetupCallback)null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(string address, BleAddressType addressType, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout,
            AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler, CancellationToken cancellationToken = default)
        {
            // A disconnect handler becomes a setup callback that subscribes it to the device.
            return await ConnectToBleDeviceAsync(address, addressType, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, OnDisconnectSetup(disconnectEventHandler), cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(string address, BleAddressType addressType, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback, CancellationToken cancellationToken = default)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            // Parsed with the mapped type; malformed text fails inside Address.Parse.
            return await ConnectToBleDeviceAsync(Address.Parse(address, Mappers.MapBleAddressType(addressType)), minConnectionInterval,
                maxConnectionInterval, latency, highPriority, supervisionTimeout, eventHandlerSetupCallback, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(Address address, double minConnectionInterval, double maxConnectionInterval,
            ushort latency, bool highPriority, ushort supervisionTimeout, CancellationToken cancellationToken = default)
        {
            return await ConnectToBleDeviceAsync(address, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, (EventHandlerSetupCallback)null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(Address address, double minConnectionInterval, double maxConnectionInterval,
            ushort latency, bool highPriority, ushort supervisionTimeout, EventHandlerSetupCallback eventHandlerSetupCallback,
            CancellationToken cancellationToken = default)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            // Reuses a known, unconnected device with that address, otherwise makes and registers
            // a new one.
            var device = FindOrCreateBleDevice(address);

            return await ConnectAsync(device, minConnectionInterval, maxConnectionInterval, latency, highPriority, supervisionTimeout,
                eventHandlerSetupCallback, false, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(byte[] address, BleAddressType addressType, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout, CancellationToken cancellationToken = default)
        {
            return await ConnectToBleDeviceAsync(address, addressType, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, (EventHandlerSetupCallback)null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(byte[] address, BleAddressType addressType, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout,
            AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler, CancellationToken cancellationToken = default)
        {
            return await ConnectToBleDeviceAsync(address, addressType, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, OnDisconnectSetup(disconnectEventHandler), cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(byte[] address, BleAddressType addressType, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback, CancellationToken cancellationToken = default)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            return await ConnectToBleDeviceAsync(new Address(Mappers.MapBleAddressType(addressType), address), minConnectionInterval,
                maxConnectionInterval, latency, highPriority, supervisionTimeout, eventHandlerSetupCallback, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(IBleDevice bleDevice, double minConnectionInterval, double maxConnectionInterval,
            ushort latency, bool highPriority, ushort supervisionTimeout, AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler,
            CancellationToken cancellationToken = default)
        {
            return await ConnectToBleDeviceAsync(bleDevice, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, OnDisconnectSetup(disconnectEventHandler), cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(IBleDevice bleDevice, double minConnectionInterval, double maxConnectionInterval,
            ushort latency, bool highPriority, ushort supervisionTimeout, EventHandlerSetupCallback eventHandlerSetupCallback,
            CancellationToken cancellationToken = default)
        {
            // Only devices created by this instance are accepted.
            return await ConnectAsync(OwnBleDevice(bleDevice), minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, eventHandlerSetupCallback, false, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToBleDeviceAsync(string address, BleAddressType addressType, ConnectionPhyParameters phy1MParams,
            ConnectionPhyParameters phy2MParams, bool highPriority, EventHandlerSetupCallback eventHandlerSetupCallback,
            DeviceIdentity deviceIdentity, bool skipBondingAfterConnect, CancellationToken cancellationToken = default)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            EnsureInitialized();

            // With an identity, the device comes from CreateBleDeviceAsync and the given address
            // and type are not used, although address must still be non-null.
            var device = deviceIdentity != null
                ? (BleDevice)await CreateBleDeviceAsync(deviceIdentity, cancellationToken).ConfigureAwait(false)
                : FindOrCreateBleDevice(Address.Parse(address, Mappers.MapBleAddressType(addressType)));

            // Connects with PHY parameters, using the same filter policy and bonding step as
            // ConnectAsync.
            await device.ConnectAsync(phy1MParams, phy2MParams, highPriority, LeExtendedConnectFilterPolicy.UseGivenPeerAddress, cancellationToken,
                eventHandlerSetupCallback, skipBondingAfterConnect).ConfigureAwait(false);

            return await BondAfterConnectAsync(device, skipBondingAfterConnect, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToDeviceIdentityAsync(DeviceIdentity deviceIdentity, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout, CancellationToken cancellationToken = default)
        {
            return await ConnectToDeviceIdentityAsync(deviceIdentity, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, (EventHandlerSetupCallback)null, false, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToDeviceIdentityAsync(DeviceIdentity deviceIdentity, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout,
            AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler, CancellationToken cancellationToken = default)
        {
            return await ConnectToDeviceIdentityAsync(deviceIdentity, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, OnDisconnectSetup(disconnectEventHandler), false, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IBleDevice> ConnectToDeviceIdentityAsync(DeviceIdentity deviceIdentity, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback, CancellationToken cancellationToken = default)
        {
            return await ConnectToDeviceIdentityAsync(deviceIdentity, minConnectionInterval, maxConnectionInterval, latency, highPriority,
                supervisionTimeout, eventHandlerSetupCallback, false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The device is made from the identity, then connected to its identity address (the
        /// controller resolves a private address through the identity's IRK) and the bond
        /// restored, unless skipBondingAfterConnect drops it.
        /// </summary>
        public async Task<IBleDevice> ConnectToDeviceIdentityAsync(DeviceIdentity deviceIdentity, double minConnectionInterval,
            double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback, bool skipBondingAfterConnect, CancellationToken cancellationToken = default)
        {
            // Throws for a null identity or one without an address before any connect is tried.
            var device = (BleDevice)await CreateBleDeviceAsync(deviceIdentity, cancellationToken).ConfigureAwait(false);

            return await ConnectAsync(device, minConnectionInterval, maxConnectionInterval, latency, highPriority, supervisionTimeout,
                eventHandlerSetupCallback, skipBondingAfterConnect, cancellationToken).ConfigureAwait(false);
        }

        private async Task<IBleDevice> ConnectAsync(BleDevice device, double minConnectionInterval, double maxConnectionInterval,
            ushort latency, bool highPriority, ushort supervisionTimeout, EventHandlerSetupCallback eventHandlerSetupCallback,
            bool skipBondingAfterConnect, CancellationToken cancellationToken)
        {
            EnsureInitialized();

            // UseGivenPeerAddress connects to this device's address, not to the whitelist.
            await device.ConnectAsync(minConnectionInterval, maxConnectionInterval, latency, highPriority, supervisionTimeout,
                LeExtendedConnectFilterPolicy.UseGivenPeerAddress, eventHandlerSetupCallback, skipBondingAfterConnect,
                cancellationToken).ConfigureAwait(false);

            // Runs only after the connect itself succeeded; a failed connect throws before this
            // step.
            return await BondAfterConnectAsync(device, skipBondingAfterConnect, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A known device's bond is restored (encrypting the link with its key); if the peer refuses
        /// it, the link is dropped.
        /// </summary>
        private static async Task<IBleDevice> BondAfterConnectAsync(BleDevice device, bool skipBondingAfterConnect, CancellationToken cancellationToken)
        {
            try
            {
                await device.DoConnectBondingAsync(skipBondingAfterConnect, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Restoring the bond with {0} failed: {1}", device.Address, ex.Message);

                // The disconnect gets no token, so a cancelled caller still drops the link.
                await device.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);

                // A CPDException passes through unchanged. Anything else, cancellation included,
                // becomes a BondingAuthException with the original as inner exception.
                if (ex is CPDException)
                    throw;

                throw new BondingAuthException(ex.Message, ex);
            }

            return device;
        }

        private static EventHandlerSetupCallback OnDisconnectSetup(AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler)
        {
            // No handler gives a null callback, which is the same as passing none.
            if (disconnectEventHandler == null)
                return null;

            // The handler is added again each time the callback runs.
            return device => device.OnDisconnect += disconnectEventHandler;
        }

        #endregion

        #region Devices

        public IBleDevice CreateBleDevice(string address, BleAddressType addressType)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            return CreateBleDevice(Address.Parse(address, Mappers.MapBleAddressType(addressType)));
        }

        public IBleDevice CreateBleDevice(byte[] address, BleAddressType addressType)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            return CreateBleDevice(new Address(Mappers.MapBleAddressType(addressType), address));
        }

        public IBleDevice CreateBleDevice(Address address)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            EnsureInitialized();

            // Each device takes the next id from the scan repository, so created and scanned
            // devices draw ids from one sequence.
            var device = _internalFactory.CreateBleDevice(_controller, address, _scannedDeviceRepository.CreateGetNextDeviceId());
            // Registered so that FindOrCreateBleDevice, the USB handler and CloseDown can see it.
            _userCreatedDevices.AddDevice(device);

            return device;
        }

        /// <summary>
        /// The device gets the identity's address and the identity itself, so connecting goes to
        /// the identity address and restores the bond.
        /// </summary>
        public async Task<IBleDevice> CreateBleDeviceAsync(DeviceIdentity deviceIdentity, CancellationToken cancellationToken = default)
        {
            if (deviceIdentity == null)
                throw new ArgumentNullException(nameof(deviceIdentity));

            if (deviceIdentity.Address == null)
                throw new InvalidDeviceIdentityException("DeviceIdentity has no address to connect to");

            var device = (BleDevice)CreateBleDevice(deviceIdentity.Address);

            // Resolved against its own address; a negative result means the identity does not fit
            // the address.
            if (await device.SecurityManager.ResolveDeviceIdentityAsync(deviceIdentity, cancellationToken, true).ConfigureAwait(false) < 0)
                throw new InvalidDeviceIdentityException("DeviceIdentity does not resolve its own address");

            return device;
        }

        /// <summary>
        /// A new device object for the same peer, with its identity copied.
        /// </summary>
        public IBleDevice CreateFromBleDevice(IBleDevice bleDevice)
        {
            // Ownership is checked before the initialized check.
            var source = OwnBleDevice(bleDevice);

            EnsureInitialized();

            // The new object is built from the source device, and its security settings are copied
            // through the concrete SecurityManager types.
            var device = _internalFactory.CreateBleDevice(source);
            ((SecurityManager)device.SecurityManager).CopySettingsFrom((SecurityManager)source.SecurityManager);
            _userCreatedDevices.AddDevice(device);

            return device;
        }

        /// <summary>
        /// A device already known by that address (scanned or made before and not disposed) is
        /// reused, so it keeps its advertising data and identity.
        /// </summary>
        private BleDevice FindOrCreateBleDevice(Address address)
        {
            EnsureInitialized();

            // Scanned devices are searched before created ones. A connected device with that
            // address is skipped, so a second object is made for a second link.
            var known = _scannedDeviceRepository.GetDevices().Cast<IBleDevice>()
                .Concat(_userCreatedDevices.IterateDevices())
                .FirstOrDefault(d => d.ActualAddress == address && !d.IsConnected);

            return (BleDevice)known ?? (BleDevice)CreateBleDevice(address);
        }

        private BleDevice OwnBleDevice(IBleDevice bleDevice)
        {
            if (bleDevice == null)
                throw new ArgumentNullException(nameof(bleDevice));

            // Rejects other IBleDevice implementations and devices that belong to another CPDevice
            // instance.
            if (!(bleDevice is BleDevice device) || device.CpDevice != this)
                throw new ArgumentException("The device does not belong to this CPD", nameof(bleDevice));

            return device;
        }

        internal IBleHostController GetController()
        {
            EnsureInitialized();

            return _controller;
        }

        #endregion

        #region Internal Interface

        [EditorBrowsable(EditorBrowsableState.Never)]
        public T GetByType<T>() where T : class
        {
            // Matches the exact type asked for; a base or derived type returns null. Before
            // InitializeAsync every entry is null.
            if (typeof(T) == typeof(IBleHostController))
                return _controller as T;

            if (typeof(T) == typeof(INibelungAbstractFactory))
                return _factory as T;

            if (typeof(T) == typeof(IHciLayer))
                return _controller?.Hci as T;

            if (typeof(T) == typeof(Syvonor.Core.Device.IDevice))
                return _device as T;

            if (typeof(T) == typeof(ICPDExtender))
                return _extender as T;

            return null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public IBleDevice NibelungConnectionToBleDevice(IConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            // Searches connected devices only, matching the connection object; returns null when
            // none matches.
            return _deviceAccess.GetConnectedDevices().FirstOrDefault(d => ((IBleDeviceEx)d).Connection == connection);
        }

        #endregion

        #region Controller Events

        private async Task HciEventsOnHardwareErrorAsync(object sender, Communication.Base.HCI.Events.HardwareErrorEventArgs e, CancellationToken cancellationToken)
        {
            Logger.Error("BLE controller hardware error 0x{0:X2}", e.HardwareErrorCode);

            // The code is formatted as two hex digits and sent as UTF-8 text bytes; handlers are
            // not awaited.
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnBleHardwareError), OnBleHardwareError,
                new BleHardwareErrorEventArgs(Encoding.UTF8.GetBytes($"Hardware error 0x{e.HardwareErrorCode:X2}")),
                InvokeMethodAsync.FireAndForget, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A data length change is the connected device's news.
        /// </summary>
        private async Task HciEventsOnLeDataLengthChangeAsync(object sender, Communication.Base.HCI.Events.LeDataLengthChangeEventArgs e, CancellationToken cancellationToken)
        {
            // Matches the handle against connected devices; an event for an unknown handle is
            // dropped.
            var device = _deviceAccess.GetConnectedDevices().OfType<BleDevice>().FirstOrDefault(d => d.IsConnected && d.ConnectionHandle == e.ConnectionHandle);

            if (device != null)
                await device.FireOnLeDataLengthChangeEventAsync(e, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The dongle unplugged: the devices are marked so nothing more is sent to them, the scan
        /// ends; plugged back, the devices are usable again once reconnected.
        /// </summary>
        private async Task AirLinkBusManagerOnUsbEventAsync(object sender, BusEventArgs e, CancellationToken cancellationToken)
        {
            // Scanned and created devices are merged, and Distinct keeps one object from being
            // marked twice.
            var devices = _scannedDeviceRepository.GetDevices().Cast<IBleDevice>().Concat(_userCreatedDevices.IterateDevices()).Distinct().ToList();

            if (e.EventType == BusEventType.UnplugEvent)
            {
                // The foreach cast requires every device here to implement IBleDeviceEx.
                foreach (IBleDeviceEx device in devices)
                    device.MarkUsbDisconnected();

                // The scan is stopped before the handlers run, with the disconnect stop reason.
                await _scanner.StopScanningAsync(ScanStopReason.NoahLinkDisconnected, cancellationToken).ConfigureAwait(false);

                await EventHelpers.InvokeUserEventAsync(this, nameof(OnUSBDisconnect), OnUSBDisconnect,
                    new USBDisconnectEventArgs(UsbDisconnectReason.BusDisconnect), InvokeMethodAsync.AwaitAll, cancellationToken).ConfigureAwait(false);
            }
            else if (e.EventType == BusEventType.PlugEvent)
            {
                // A plug only marks the devices; nothing reconnects or restarts scanning here.
                foreach (IBleDeviceEx device in devices)
                    device.MarkUsbConnected();

                await EventHelpers.InvokeUserEventAsync(this, nameof(OnUSBResume), OnUSBResume,
                    new USBResumeEventArgs(), InvokeMethodAsync.AwaitAll, cancellationToken).ConfigureAwait(false);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Scanning stops the controller from changing its lists, so it is paused around the change
        /// and resumed unless someone stopped it meanwhile.
        /// </summary>
        private async Task WithScanPausedAsync(Func<Task> action, CancellationToken cancellationToken)
        {
            var wasScanning = await PauseScanningAsync(cancellationToken).ConfigureAwait(false);
            // Taken after the pause. A final stop later than this moves LastScanStop past it.
            var scanInterruptTime = DateTime.Now;

            try
            {
                await action().ConfigureAwait(false);
            }
            finally
            {
                // Runs even when the action throws. Example: paused at time T and stopped by the
                // user at T plus one second, LastScanStop is later than T, so there is no resume;
                // a pause alone leaves LastScanStop earlier, so the scan resumes.
                if (wasScanning && !IsScanning && scanInterruptTime > LastScanStop)
                    await ResumeScanningAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disconnects and disposes the devices, closes the stack and the dongle.
        /// </summary>
        public void Dispose()
        {
            // Second and later calls do nothing.
            if (_disposed)
                return;

            ApiLoggingHelpers.LogApiCall(Logger, "CPD Dispose()");

            CloseDown();
            // Set only after CloseDown has finished.
            _disposed = true;
        }

        private void CloseDown()
        {
            // Cleared first, so EnsureInitialized rejects new calls during teardown.
            IsInitialized = false;

            try
            {
                // Blocks until the stop finishes; errors are logged so teardown continues.
                if (_scanner != null && _scanner.IsScanning)
                    _scanner.StopScanningAsync(ScanStopReason.UserStopped, CancellationToken.None).Wait();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error stopping the scan: {0}", ex.Message);
            }

            // Connected and created devices without duplicates; ToList copies first so the sources
            // are not iterated while the devices are disposed.
            foreach (var device in _deviceAccess.GetConnectedDevices().Concat(_userCreatedDevices.IterateDevices()).Distinct().ToList())
                device.Dispose();

            // The repositories are disposed after their devices.
            _scannedDeviceRepository.Dispose();
            _userCreatedDevices.Dispose();

            _scanner?.Dispose();
            _scanner = null;
            _extender?.Dispose();
            _extender = null;

            if (_factory != null)
            {
                // Handlers are detached before the stack is disposed, so no late event reaches a
                // torn-down instance.
                _factory.AirLinkBusManager.OnAirLinkUSBEvent -= AirLinkBusManagerOnUsbEventAsync;
                _factory.AirLinkBusManager.StopMonitor();

                if (_controller != null)
                {
                    _controller.HciEvents.OnHardwareError -= HciEventsOnHardwareErrorAsync;
                    _controller.HciEvents.OnLeDataLengthChange -= HciEventsOnLeDataLengthChangeAsync;
                }

                try
                {
                    // Errors from disposing the stack are logged; the references below are cleared
                    // anyway.
                    _factory.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Error closing the BLE host: {0}", ex.Message);
                }
            }

            _factory = null;
            _controller = null;
            _nlwsmApi = null;

            // The LEDs go back to legacy mode before the USB device is closed.
            if (_device != null)
            {
                ((IEnumeratedDeviceEx)_enumeratedDevice).EnableLedsLegacy(_device);
                _device.Close();
                _device = null;
            }
        }

        #endregion
    }
}
