using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using JetBrains.Annotations;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Internal;
using Syvonor.HCI;
using Syvonor.Logging;
using Syvonor.NoahLink;
using System.Threading.Tasks;
using System.Threading;

namespace Syvonor.CPD
{
    /// <summary>
    /// Provided by <see cref="IDeviceEnumerator"/> and identifies a
    /// NoahLINK Wireless which is connected to this computer.
    /// The available NoahLINK Wireless devices form part of the state of an
    /// <see cref="IDeviceEnumerator"/>-instance.
    /// This interface provides methods which will access the physical NoahLINK
    /// Wireless.
    /// </summary>
    public sealed class EnumeratedDevice : IEnumeratedDeviceEx
    {
        #region Private stuff
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IDevice _device;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IDeviceInfo _deviceInfo;
        [NotNull]
        private readonly IUsbDeviceFactory _usbDeviceFactory;
        [NotNull, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly String _devicePath;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ILedControl _led;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AvailableInfo _availableInfo;

        private static ILogger Logger => LogManager.GetLogger<EnumeratedDevice>();

        /// <summary>
        /// This allows calls to the explicitly implemented interface members from within the class.
        /// </summary>
        private IEnumeratedDeviceEx EnumeratedDeviceEx => this;

        #region Private classes

        /// <summary>
        /// A null IsAvailable means availability has not been determined yet.
        /// </summary>
        class AvailableInfo
        {
            public bool? IsAvailable { get; }
            public AvailableReason Reason { get; }
            public String AvailableReasonText { get; }

            public AvailableInfo(bool? isAvailable, AvailableReason reason, string availableReasonText = null)
            {
                IsAvailable = isAvailable;
                Reason = reason;
                // A null text falls back to the standard text for the reason.
                AvailableReasonText = availableReasonText ?? DeviceHelpers.GetStdAvailableReasonText(reason);
            }

            [ExcludeFromCodeCoverage]
            public override string ToString()
            {
                return
                    $"{nameof(IsAvailable)}: {IsAvailable}, {nameof(Reason)}: {Reason}, {nameof(AvailableReasonText)}: {AvailableReasonText}";
            }
        }

        #endregion
        #endregion

        #region Constructor

        /// <summary>
        /// An unavailable device starts with reason InvalidDevice and no LED control.
        /// </summary>
        public EnumeratedDevice(IUsbDeviceFactory usbDeviceFactory, string devicePath, int index, bool available)
        {
            _usbDeviceFactory = usbDeviceFactory ?? throw new ArgumentNullException(nameof(usbDeviceFactory));
            _devicePath = devicePath ?? throw new ArgumentNullException(nameof(devicePath));
            Index = index;
            if (available)
            {
                _led = new LedControlConditional(GetUsbDevice);
                _availableInfo = new AvailableInfo(true, AvailableReason.Available);
            }
            else
            {
                _availableInfo = new AvailableInfo(false, AvailableReason.InvalidDevice);
                _led = null;
            }
            Logger.Debug($"Instantiating {GetType().Name}(index: {index})");
        }

        #endregion

        #region EnumeratedDevice

        #region AreLedsAvailable

        /// <summary>
        /// Checks if this NoahLINK Wireless device supports LEDs (i.e. not AirLink-1)
        /// </summary>
        /// <returns>Whether LEDs are available or not</returns>
        /// <remarks>
        /// <para>The check is based on the enumerated data of the device and works, hence, regardless
        /// of whether the device can be - and is - initialized and accessed.</para>
        /// </remarks>
        /// <seealso cref="GetLEDAsync"/>
        public async Task<bool> AreLedsAvailableAsync(CancellationToken cancellationToken)
        {
            // A null (undetermined) availability does not rule out LEDs; only a known false does.
            if (_availableInfo.IsAvailable == false)
                return false;
            if (_led == null)
                return false;

            // If the deviceinfo is already available (i.e. we already talked to the device)
            // a missing radio version identifies the original AirLink-1, which has no LEDs
            if (HasDeviceInfo &&
                (await DeviceInfoAsync(cancellationToken).ConfigureAwait(false)).NrfVersion == null)
                return false;

            // Without loaded device info, LEDs are assumed to be present. HasDeviceInfo guards the
            // call above, so this check never opens the device.
            return true;
        }

        #endregion
        #region GetLEDAsync()/AreLedsAvailable

        /// <summary>
        /// Gets the NoahLINK Wireless' indicator LED (which are not available on AirLink-1)
        /// </summary>
        /// <returns>
        /// The NoahLINK Wireless' indicator LED - i.e. non-null. Only if LEDs are unavailable
        /// an exception of type <see cref="InvalidOperationException"/> is thrown.
        /// In this case <see cref="AreLedsAvailableAsync"/> can be used to predetermin the result
        /// of this methods call.
        /// </returns>
        /// <remarks>
        /// The host is required to hold a live connection to the NoahLINK Wireless in order for
        /// LEDs to work. Hence, do not operate multiple LED-blink operations at the same time.
        /// </remarks>
        public async Task<ILedControl> GetLEDAsync(CancellationToken cancellationToken)
        {
            // _led is null only when the device was constructed as unavailable and neither
            // GetUsbDevice nor an EnableLeds method has run since.
            if (_led == null)
                throw new InvalidOperationException("LED is not available on invalid device");

            // If the deviceinfo is already available (i.e. we already talked to the device)
            // a missing radio version identifies the original AirLink-1, which has no LEDs
            if (HasDeviceInfo &&
                (await DeviceInfoAsync(cancellationToken).ConfigureAwait(false)).NrfVersion == null)
                throw new InvalidOperationException("LED not available on AirLink-1");
            // EnableLedsBle, EnableLedsLegacy or a new GetUsbDevice instance may later replace
            // _led. A caller keeps the instance returned here.
            return _led;
        }

        #endregion
        #region DeviceInfo/IsAvailable

        /// <summary>
        /// Gets this device's availability
        /// </summary>
        /// <remarks>
        /// <para>Availability means that the enumeration has this device listed,
        /// that it is attachable and writable.
        /// A disabled device is also not listed as available.
        /// A device that's already in use is not listed as available.
        /// </para>
        /// <para>All <see cref="IDeviceEnumerator"/>-Methods which return a list
        /// of enumerated devices return all devices, regardless of their availability state.
        /// </para>
        /// </remarks>
        /// <seealso cref="DeviceInfoAsync"/>
        public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
        {
            // A known availability is answered without opening the device.
            if (_availableInfo.IsAvailable != null)
                return _availableInfo.IsAvailable.Value;
            try
            {
                // Passing false makes the FileNotFound and IO failures record their reason without
                // throwing. A DeviceNotAvailableException can still come from the nested reload.
                await LoadDeviceInfoAsync(false, cancellationToken).ConfigureAwait(false);
            }
            catch (DeviceNotAvailableException)
            {
                // Not available
            }
            return _availableInfo.IsAvailable.Value;
        }

        /// <summary>
        /// Gets the reason for not being available, discovered during the enumeration.
        /// </summary>
        /// <remarks>If this device is available <see cref="AvailableReason.Available"/> is returned.
        /// An availability reason is only available for devices where the availability has been
        /// determined - either after the enumeration has been concluded or after heaving manually
        /// determined the device's available either via <see cref="DeviceInfoAsync"/> or
        /// <see cref="IsAvailableAsync"/>.
        /// </remarks>
        public AvailableReason AvailableReason
        {
            [DebuggerStepThrough]
            get => _availableInfo.Reason;
        }

        /// <summary>
        /// Gets an English, human readable text, telling why the device isn't available.
        /// Or "Available";
        /// </summary>
        /// <seealso cref="AvailableReason"/>
        public String AvailableReasonText
        {
            [DebuggerStepThrough]
            get => _availableInfo.AvailableReasonText;
        }

        #endregion
        #region DeviceInfo/IsAvailable

        /// <summary>
        /// Gets the device info for this device. Attempts to open the device
        /// in order to query the device's information.
        /// <remarks>
        /// <para>
        /// If the device is already in use by another application the <see cref="IsAvailableAsync"/>
        /// will return false and this will return <c>null</c>.
        /// </para>
        /// <para>
        /// <b>Attention:</b> If the <see cref="NoahLink.NoahLinkNativeHost"/> is used and you plan
        /// to start using this NoahLINK Wireless then you must <b>not call this method!</b>
        /// This will make the NoahLink Host use the same communication port as the <see cref="NoahLinkNativeHost"/>
        /// and you will likely get into problems.
        /// </para>
        /// </remarks>
        /// </summary>
        /// <returns>The device info, or <c>null</c> if the device isn't available.
        /// This call can take quite long to complete as the device attaches, boots into
        /// its main firmware (if possible) and queries information.
        /// </returns>
        /// <seealso cref="IsAvailableAsync"/>
        public async Task<IDeviceInfo> DeviceInfoAsync(CancellationToken cancellationToken)
        {
            // Cached info is returned without touching the device again.
            if (_deviceInfo == null)
            {
                // A device already known to be unavailable gets null without any attempt to open
                // it.
                if (_availableInfo.IsAvailable != null)
                    if (!_availableInfo.IsAvailable.Value)
                        return null;
                try
                {
                    await LoadDeviceInfoAsync(true, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Any failure, including cancellation, yields null. Availability is updated
                    // only for the FileNotFound and IO cases.
                    return null;
                }
            }
            return _deviceInfo;
        }

        /// <summary>
        /// Whether or not the device info object exists. It will not only without a call to
        /// <see cref="DeviceInfoAsync"/>.
        /// </summary>
        public bool HasDeviceInfo
        {
            // This also becomes false after Dispose or at the start of a reload.
            [DebuggerStepThrough]
            get => _deviceInfo != null;
        }

        #endregion
        #region NeedsFirmwareUpdate

        /// <summary>
        /// Checks if this device needs a firmware update. A device needs an update if either
        /// its PIC-firmware or radio-firmware is below supported level.
        /// </summary>
        /// <returns>
        /// <c>true</c>, if this devices needs an update, or if no info could be retrieved from the device.
        /// This call can take quite long to complete as the device attaches, boots into
        /// its main firmware, queries and compares versions.
        /// </returns>
        public async Task<bool> NeedsFirmwareUpdateAsync(CancellationToken cancellationToken)
        {
            var deviceInfo = await DeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            // Missing info counts as needing an update.
            if (deviceInfo == null)
                return true;
            // Differing PIC and radio versions count as needing an update, whatever their level.
            if (deviceInfo.PicInfo.Version != deviceInfo.NrfVersion)
                return true;
            // Versions match here; the device still needs an update if they are below the
            // supported level.
            if (deviceInfo.PicInfo.Version < CpdInternalConsts.FirmwareVersions.SupportedFirmwareVersion)
                return true;
            return false;
        }

        #endregion
        #region index
        /// <summary>
        /// Gets the index of this NoahLINK Wireless - i.e. it's arbitrary position within
        /// the ordered "list" of all NoahLINK Wireless devices, as per the last enumeration.
        /// </summary>
        /// <remarks>You never get two enumerated devices with the same index from one enumeration</remarks>
        public int Index { get; }
        #endregion
        #region Tag

        /// <summary>
        /// Gets and sets an optional group/tagging
        /// object for this device.
        /// </summary>
        public Object Tag { get; set; }
        #endregion
        #region Win32DevicePath

        /// <summary>
        /// Gets the system path used by Windows to address
        /// the device.
        /// </summary>
        /// <seealso cref="Syvonor.Core.Device.IDevice.DevicePath"/>
        public String Win32DevicePath => _devicePath;

        #endregion
        #endregion
        #region IEnumeratedDevice

        #region GetByType<T>
        /// <inheritdoc cref="Internal.IEnumeratedDeviceEx.GetByType{T}"/>
        [EditorBrowsable(EditorBrowsableState.Never)]
        T IEnumeratedDeviceEx.GetByType<T>()
        {
            // The device stays cached in _device and initialized; nothing here closes it.
            if (typeof(T) == typeof(IAirLink))
            {
                var device = GetUsbDevice();
                device.Initialize();
                var protocol = new AirLinkProtocol(device);
                return new AirLink(protocol) as T;
            }
            if (typeof(T) == typeof(IAirLinkProtocol))
            {
                var device = GetUsbDevice();
                device.Initialize();
                return new AirLinkProtocol(device) as T;
            }
            // Any other requested type yields null.
            return null;
        }

        #endregion
        #region EnableLedsBle?

        /// <inheritdoc cref="Internal.IEnumeratedDeviceEx.EnableLedsBle" />
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IEnumeratedDeviceEx.EnableLedsBle(IHciLayer hciLayer)
        {
            if (hciLayer == null)
                throw new ArgumentNullException(nameof(hciLayer));
            // This replaces any existing LED control, including the USB-based one.
            _led = new LedControlHci(hciLayer);
        }

        #endregion
        /// <inheritdoc cref="IEnumeratedDeviceEx.EnableLedsLegacy"/>
        /// <exception cref="ArgumentNullException"><paramref name="device"/> is <c>null</c></exception>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IEnumeratedDeviceEx.EnableLedsLegacy(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            // The device argument is only null-checked. The LED control resolves its device lazily
            // through GetUsbDevice.
            _led = new LedControlConditional(GetUsbDevice);
        }

        #region Set/Copy IsAvailable

        /// <inheritdoc cref="IEnumeratedDeviceEx.SetIsAvailable"/>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IEnumeratedDeviceEx.SetIsAvailable(AvailableReason reason, string reasonText)
        {
            Logger.Debug($"SetIsAvailable({reason}, '{reasonText ?? String.Empty}')");
            // Only AvailableReason.Available marks the device available. A null text falls back to
            // the standard text for the reason.
            _availableInfo = new AvailableInfo(reason == AvailableReason.Available, reason, reasonText);
        }

        #endregion
        #endregion
        #region Internal

        private async Task LoadDeviceInfoAsync(bool throwDeviceNotAvailableException, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"LoadDeviceInfo(throw: {throwDeviceNotAvailableException})");
            IDevice device = null;
            bool wasInitialized = false;
            try
            {
                // Dispose potentially pre-existing one.
                DisposeDeviceInfo();
                DeviceEnumerator.SingleAirlinkFound = this;
                // The device is cached in _device on first use, which also installs a fresh LED
                // control.
                device = GetUsbDevice(); // grab ownership
                // Remember the initial state so the finally block closes only a device that this
                // call initialized. A device the caller already had open stays open.
                wasInitialized = device.IsInitialized;

                if (!wasInitialized)
                {
                    Logger.Debug("Temporarily initializing NoahLINK Wireless");
                    device.Initialize();
                }
                if (device.WasRebooted)
                    Logger.Debug("LoadDeviceInfo: NoahLINK Wireless has already been booted. Skipping safe-reboot sequence");

                // The callback runs a full nested load that passes true, so a failure inside it
                // surfaces as DeviceNotAvailableException rather than returning quietly. The
                // nested load also opens and, if it initialized it, closes the device on its own.
                var deviceInfo = await DeviceInfo.CreateAndQueryAsync(new AirLink(new AirLinkProtocol(device)),
                    async () =>
                    {
                        await ReInitializeCallbackAsync(cancellationToken).ConfigureAwait(false);
                    }, cancellationToken).ConfigureAwait(false);
                // This is assigned only after the query succeeds. Because the old info was
                // disposed at the start, a failed load leaves HasDeviceInfo false.
                _deviceInfo = deviceInfo;
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so this catch has to stay ahead
                // of the IOException one. Otherwise a missing device would be reported as already
                // in use.
                Exception exceptionToThrow = HandleInvalidDeviceException(throwDeviceNotAvailableException, ex);
                if (exceptionToThrow != null) throw exceptionToThrow;
            }
            catch (IOException ex)
            {
                Exception exceptionToThrow = HandleDeviceAlreadyInUseException(throwDeviceNotAvailableException, ex);
                if (exceptionToThrow != null) throw exceptionToThrow;
            }
            finally
            {
                // Return device if not already initialized.
                if (device != null && !wasInitialized)
                {
                    Logger.Debug("Closing NoahLINK Wireless again");
                    // This runs on success, failure and cancellation alike. _device stays cached
                    // after Close, so the next GetUsbDevice returns the same, now closed,
                    // instance.
                    device.Close();
                }
            }
        }

        private Exception HandleDeviceAlreadyInUseException(bool throwDeviceNotAvailableException, IOException ex)
        {
            Logger.Trace(ex, "HandleDeviceAlreadyInUseException IO-Exception: " + ex.Message);
            EnumeratedDeviceEx.SetIsAvailable(AvailableReason.AlreadyConnected, null);
            Logger.Debug("NoahLINK Wireless already in use");
            return throwDeviceNotAvailableException
                ? new DeviceNotAvailableException(DeviceNotAvailableException.NotAvailableReason.DeviceAlreadyInUse, ex)
                : null;
        }

        private Exception HandleInvalidDeviceException(bool throwDeviceNotAvailableException, FileNotFoundException ex)
        {
            Logger.Trace(ex, "HandleInvalidDeviceException IO-Exception: " + ex.Message);
            EnumeratedDeviceEx.SetIsAvailable(AvailableReason.InvalidDevice, null);
            // Failures are logged as errors only when the caller asked for an exception. Quiet
            // probing logs them at debug level.
            var logLevel = throwDeviceNotAvailableException ? LogLevel.Error : LogLevel.Debug;
            Logger.Log(logLevel, "NoahLINK Wireless not found");
            return throwDeviceNotAvailableException
                ? new DeviceNotAvailableException(DeviceNotAvailableException.NotAvailableReason.DeviceNotFound)
                : null;
        }

        private async Task ReInitializeCallbackAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("ReInitializeCallback()");
            await LoadDeviceInfoAsync(true, cancellationToken).ConfigureAwait(false);
        }

        private void DisposeDeviceInfo()
        {
            try
            {
                // The field is cleared before Dispose, so a throwing Dispose cannot leave stale
                // info behind. Exceptions are logged and not propagated.
                var deviceInfo = _deviceInfo;
                if (deviceInfo != null)
                {
                    _deviceInfo = null;
                    deviceInfo.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "DisposeDeviceInfo exception");
            }
        }

        private void DisposeDevice()
        {
            try
            {
                var device = _device;
                if (device != null)
                {
                    // An attached device is not disposed. The field is cleared either way, so the
                    // next GetUsbDevice creates a new instance.
                    if (!_device.IsAttached)
                        device.Dispose();
                    else
                    {
                        Logger.Debug(@"DisposeDevice: Skipping Owned device: {0}", device.DevicePath);
                    }
                    _device = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "DisposeDevice exception");
            }
        }

        #endregion
        #region Comparing

        public bool Equals(IEnumeratedDevice other)
        {
            var o = other as EnumeratedDevice;
            return o != null && Equals(o);
        }

        /// <summary>
        /// Equality needs both the same path and equal device info. The same path with and without
        /// loaded info compares unequal.
        /// </summary>
        private bool Equals(EnumeratedDevice other)
        {
            return Equals(_deviceInfo, other._deviceInfo) && string.Equals(_devicePath, other._devicePath, StringComparison.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) { return false; }
            if (ReferenceEquals(this, obj)) { return true; }
            var o = obj as EnumeratedDevice;
            return o != null && Equals(o);
        }

        public static bool operator ==(EnumeratedDevice left, EnumeratedDevice right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(EnumeratedDevice left, EnumeratedDevice right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// The hash follows _deviceInfo, so it changes when info is loaded or disposed. With no
        /// info the first term is 0 and only the path's hash remains.
        /// </summary>
        public override int GetHashCode()
        {
            // ReSharper disable once NonReadonlyMemberInGetHashCode
            return ((_deviceInfo != null ? _deviceInfo.GetHashCode() : 0) * 397) ^
                   // ReSharper disable once NonReadonlyMemberInGetHashCode
                   (_devicePath != null ? _devicePath.GetHashCode() : 0);
        }

        #endregion
        #region ToString

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return _deviceInfo != null && HasDeviceInfo
                ? $"Index: {Index}, Info: {_deviceInfo}"
                : $"N/A ({_availableInfo.AvailableReasonText})";
        }

        #endregion
        #region IDisposable
        public void Dispose()
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"EnumeratedDevice.Dispose() - {_devicePath}");
            DisposeDevice();
            DisposeDeviceInfo();
            // After disposal the device reports Available again; any earlier reason is dropped.
            _availableInfo = new AvailableInfo(true, AvailableReason.Available);
        }

        #endregion
        #region GetUsbDevice

        /// <inheritdoc />
        [NotNull]
        public IDevice GetUsbDevice()
        {
            // The instance is reused until DisposeDevice clears it.
            if (_device != null)
            {
                ApiLoggingHelpers.LogApiCall(Logger, $"GetUsbDevice() - cached instance");
                return _device;
            }
            ApiLoggingHelpers.LogApiCall(Logger, $"GetUsbDevice() - Creating instance : {_devicePath}");
            _device = _usbDeviceFactory.CreateUsbDevice(_devicePath, Index);
            // Every newly created USB device replaces the LED control, including one installed by
            // EnableLedsBle.
            _led = new LedControlConditional(GetUsbDevice);
            return _device;
        }
        #endregion
    }
}
