using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.ATT;
using Syvonor.ATT.Exceptions.Response;
using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Communication.Base.GATT;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LeConnect;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.CPD.Device;
using Syvonor.CPD.Device.COC;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.GATT;
using Syvonor.CPD.Helpers;
using Syvonor.CPD.Internal;
using Syvonor.Domain;
using Syvonor.GATT;
using Syvonor.GATT.Domain;
using Syvonor.GATT.Server;
using Syvonor.HCI;
using Syvonor.HCI.Exceptions;
using Syvonor.Logging;
using Syvonor.SMP.Exceptions;

namespace Syvonor.CPD.Device
{
    [SuppressMessage("ReSharper", "ExceptionNotDocumented")]
    public class BleDevice : IBleDeviceEx
    {
        #region Data Members

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IBleHostController _controller;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly CPDevice _cpDevice;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly SecurityManager _securityManager;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly HashSet<Uuid> _specificServiceDiscovered;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ServiceCollection _gattServices;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly AdDataStore _adDataStore;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ushort? _deviceAppearance;

        private readonly int _deviceId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Address _address;

        private readonly long _objectId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly List<CoChannel> _dynamicChannels;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IL2CapSignallingController _l2CapSignallingController;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ConnectionOrientedChannelSettings _defaultCoCSettings;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _fullDiscoverDone;

        private bool _usbDisconnected;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isHighPriority;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TimeSpan _coCConnectTimeout;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _mtuSizeNegotiated;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ClientChangeAwareOptions _clientChangeAware;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly object _clientChangeAwareLock = new object();
        #endregion

        private static ILogger Logger => LogManager.GetLogger<BleDevice>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IConnection _connection { get; set; }

        #region Public Events

        public event AsyncEventHandler<DisconnectEventArgs> OnDisconnect;
        public event AsyncEventHandler<PacketLengthUpdateEventArgs> OnPacketLengthUpdate;
        public event AsyncEventHandler<ConnectionUpdatedEventArgs> OnConnectionParametersUpdated;
        public event AsyncEventHandler<ConnectionUpdateParametersEventArgs> OnConnectionParametersUpdateRequested;
        public event AsyncEventHandler<MtuSizeChangedEventArgs> OnMtuSizeChanged;
        public event AsyncEventHandler<NotificationEventArgs> OnNotification;
        public event AsyncEventHandler<IndicationEventArgs> OnIndication;

        /// <summary>
        /// Delegate for a Connection-Oriented Channel Connection Request from a remote
        /// </summary>
        /// <exception cref="InvalidOperationException">More than one Connection Oriented Channel using remote specified Source CID</exception>
        public CoCConnectionRequestDelegate OnCoCConnectionRequest { get; set; }

        #endregion

        #region Internal Interface

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IBleDeviceEx.MarkUsbDisconnected()
        {
            _usbDisconnected = true;
        }

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IBleDeviceEx.MarkUsbConnected()
        {
            _usbDisconnected = false;
        }

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IBleDeviceEx.SetCoCSettings(ConnectionOrientedChannelSettings settings)
        {
            _defaultCoCSettings = settings ?? throw new ArgumentNullException(nameof(settings));

            if (_l2CapSignallingController != null)
                _l2CapSignallingController.Settings = _defaultCoCSettings;

            Logger.Debug($"=== NEW CoC Settings ===\r\n{_defaultCoCSettings}");
        }

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        async Task IBleDeviceEx.DisconnectAsync(byte reason, CancellationToken cancellationToken)
        {
            if (!IsDisposed)
                await DisconnectInternalAsync(reason, true, cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region Public Properties and Methods

        #region IDisposable Support

        /// <summary>
        /// Checks if the device instance has been disposed
        /// </summary>
        public bool IsDisposed { get; private set; }

        #endregion

        /// <summary>
        /// The CPD Instance that created this device instance
        /// </summary>
        public ICPDevice CpDevice => _cpDevice;

        /// <summary>
        /// The connection handle of this device.
        /// </summary>
        /// <exception cref="CPDException">No connection active</exception>
        public ConnectionHandle ConnectionHandle => EnsureConnected().ConnectionHandle;

        /// <summary>
        /// The OTA address of the remote device in "xx:xx:xx:xx:xx:xx" format
        /// </summary>
        public string Address => _address.AddressBytesAsString();

        /// <summary>
        /// The Least Significant Bit OTA address of the remote device
        /// </summary>
        public Address ActualAddress => _address;

        /// <summary>
        /// The OTA Address Type
        /// </summary>
        public BleAddressType AddressType => Mappers.MapAddressType(_address.AddressType);

        /// <summary>
        /// Device Name (AD type 0x09 or 0x08 if 0x09 is not present)
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Device Name (AD type 0x09 or 0x08 if 0x09 is not present)
        /// Unconnected, useful for denoting unconnected, but advertising device
        /// </summary>
        /// <exception cref="CPDException">No connection active</exception>
        /// <exception cref="HciTimeoutException">Timeout waiting for name</exception>
        public async Task<string> DeviceNameAsync(CancellationToken cancellationToken)
        {
            string name;
            if (IsConnected)
            {
                try
                {
                    name = await _connection.GetGapController().GetDeviceNameAsync(cancellationToken).ConfigureAwait(false);
                    DeviceName = name;
                    return name;
                }
                catch (NotConnectedException)
                {
                    return null;
                }
                catch (HciDisconnectedException)
                {
                    return null;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Error reading Device Name: {ex.Message}");

                    ExceptionMapper.RemapNibelungExceptions(ex);
                    ExceptionDispatchInfo.Capture(ex).Throw();

                    throw;
                }
            }
            else
            {
                // Without a connection, the name comes from the stored advertising data.
                DeviceName = name = AdvertisingDataStore.AdData.DataTypes.GetUnconnectedName();

                return name;
            }
        }

        /// <summary>
        /// The device appearance (see AD type 0x19)
        /// </summary>
        public async Task<int> DeviceAppearanceAsync(CancellationToken cancellationToken)
        {
            if (!_deviceAppearance.HasValue)
            {
                // Set to 0 first, so a failed or disconnected read caches 0 and later calls never
                // read again.
                _deviceAppearance = 0;

                EnsureNotDisposed();

                try
                {
                    if (IsConnected)
                    {
                        ushort? appearance = await _connection.GetGapController().GetAppearanceAsync(cancellationToken).ConfigureAwait(false);

                        _deviceAppearance = appearance;

                        if (!_deviceAppearance.HasValue)
                            _deviceAppearance = 0;
                    }
                }
                catch (NotConnectedException)
                {
                }
                catch (HciDisconnectedException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Error reading Device Appearance: {ex.Message}");

                    ExceptionMapper.RemapNibelungExceptions(ex);
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
            }

            return _deviceAppearance.Value;
        }

        /// <summary>
        /// Device id, set when advertisement is discovered
        /// </summary>

        public int DeviceId => _deviceId;

        /// <summary>
        /// Current MTU size (23-512)
        /// </summary>
        /// <exception cref="CPDException">No connection active</exception>
        public int MtuSize
        {
            get
            {
                var connection = EnsureConnected();

                try
                {
                    return connection.GetAttController().MtuSize;
                }
                catch (Exception ex)
                {
                    ExceptionMapper.RemapNibelungExceptions(ex);

                    ExceptionDispatchInfo.Capture(ex).Throw();

                    throw;
                }
            }
        }

        public bool MtuSizeNegotiated => (IsConnected && !_usbDisconnected) && _mtuSizeNegotiated;

        /// <summary>
        /// The connection you have with the remote device is a high priority connection
        /// (if it has less than 8.75 milliseconds between connection events)
        /// </summary>
        public bool IsHighPriority => _isHighPriority;

        /// <summary>
        /// Primary services of the remote device
        /// </summary>
        /// <exception cref="CPDException">No services discovered yet</exception>
        public ServiceCollection Services
        {
            get
            {
                if (_gattServices == null)
                    throw new CPDException("No services discovered yet");

                return _gattServices;
            }
        }

        /// <summary>
        /// The SecurityManager for a device
        /// </summary>
        public ISecurityManager SecurityManager
        {
            get
            {
                EnsureNotDisposed();

                return _securityManager;
            }
        }

        /// <summary>
        /// Checks if there is a connection to this device
        /// </summary>

        public bool IsConnected => _connection != null && _connection.IsConnected;

        /// <summary>
        /// Gets the advertising data store for this Peripheral
        /// </summary>

        public AdDataStore AdvertisingDataStore => _adDataStore;

        /// <summary>
        /// Timeout used when connecting a Connection-Oriented Channel
        /// </summary>
        public TimeSpan CoCConnectTimeout
        {
            get => _coCConnectTimeout;
            set
            {
                Logger.Debug($"CoCConnectTimeout changed to: {value}");

                _coCConnectTimeout = value;
            }
        }

        /// <summary>
        /// Set a value that can be read later on to identify this object. No Nibelung code ever sets or use this property
        /// </summary>
        public object Tag { get; set; }

        #endregion

        #region Public Device Operations

        /// <summary>
        /// Gets current RSSI value. 
        /// </summary>
        /// <returns>RSSI value</returns>
        /// <exception cref="CPDException">No connection active</exception>
        public async Task<int> GetRSSIAsync(CancellationToken cancellationToken)
        {
            if (IsConnected)
            {
                try
                {
                    ReadRSSIResponse resp = await _connection.GetHciController().ReadRSSIAsync(cancellationToken).ConfigureAwait(false);

                    if (resp.IsSuccess)
                        _adDataStore.SetRssi(resp.RSSI);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, $"Exception in call to ReadRSS(). Returning stored value ({ex.Message})");
                }
            }

            // If the read fails or the device is not connected, the last RSSI from advertising or
            // an earlier read is returned.
            return _adDataStore.RSSI;
        }

        #endregion

        #region Constructors and Destructors

        //===========================================================
        // Construction
        //===========================================================

        public BleDevice(CPDevice cpDevice, IBleHostController controller, LeExtendedAdvertisingReport report, int deviceId) :
            this(cpDevice, controller, null, report, null, deviceId)
        {
        }

        public BleDevice(CPDevice cpDevice, IBleHostController controller, Address address, int deviceId) :
            this(cpDevice, controller, null, null, address, deviceId)
        {
        }

        public BleDevice(CPDevice cpDevice, BleDevice bleDevice) :
            this(cpDevice, null, bleDevice, null, null, 0)
        {
        }

        private readonly object PacketLenLock = new object();

        private BleDevice(CPDevice cpDevice, IBleHostController controller, BleDevice bleDevice,
            LeExtendedAdvertisingReport report,
            Address address, int deviceId)
        {
            _objectId = GlobalObjectId.GetObjectId(this);

            _cpDevice = cpDevice ?? throw new ArgumentNullException(nameof(cpDevice));

            // A copy constructed from another device passes no controller, so the one from the CPD
            // is used.
            _controller = controller ?? _cpDevice.GetController();

            _defaultCoCSettings = new ConnectionOrientedChannelSettings(true, (ushort)2000,
                (ushort)65533, _controller.Options.CoCSendTimeout,
                _controller.Options.CoCDisconnectTimeout);

            _coCConnectTimeout = CpdConsts.ConnectionOrientedChannels.ConnectTimeout;

            if (bleDevice != null)
            {
                // A copy keeps the address and id but starts with empty advertising data.
                _address = bleDevice._address;
                _deviceId = bleDevice._deviceId;

                _adDataStore = new AdDataStore(null);
            }
            else
            {
                if (report == null)
                {
                    if (address == null)
                        throw new ArgumentNullException(nameof(address));

                    _address = address;

                    _adDataStore = new AdDataStore(null);
                }
                else
                {
                    _address = report.Address;

                    _adDataStore = new AdDataStore(report);
                }

                _deviceId = deviceId;
            }

            _dynamicChannels = new List<CoChannel>();
            _specificServiceDiscovered = new HashSet<Uuid>();

            _securityManager = new SecurityManager(_controller, _cpDevice, this);

            Logger.Debug($"BleDevice constructor. BleDevice instance: Object-Id: 0x{_objectId:X4}");
        }

        #endregion

        #region Connection-Oriented Channel

        /// <summary>
        /// Create a new Connection-Oriented Channel with the device
        /// </summary>
        /// <param name="slavePsm">Slave PSM</param>
        /// <param name="sduSize">SDU size</param>
        /// <param name="initialCredits">Initial number of credits</param>
        /// <returns>A new Connection-Oriented Channel</returns>
        /// <exception cref="ConnectionOrientedChannelException">Channel could not be Connected</exception>
        public async Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort initialCredits, CancellationToken cancellationToken)
        {
            return await CreateCoChannelAsync(slavePsm, sduSize, _defaultCoCSettings.DefaultPduSize, initialCredits, null, null, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Create a new Connection-Oriented Channel with the device
        /// </summary>
        /// <param name="slavePsm">Slave PSM</param>
        /// <param name="sduSize">SDU size</param>
        /// <param name="pduSize">PDU size</param>
        /// <param name="initialCredits">Initial number of credits</param>
        /// <returns>A new Connection-Oriented Channel</returns>
        /// <exception cref="ConnectionOrientedChannelException">Channel could not be Connected</exception>
        public async Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort pduSize, ushort initialCredits, CancellationToken cancellationToken)
        {
            return await CreateCoChannelAsync(slavePsm, sduSize, pduSize, initialCredits, null, null, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Create a new Connection-Oriented Channel with the device
        /// </summary>
        /// <param name="slavePsm">Slave PSM</param>
        /// <param name="sduSize">SDU size</param>
        /// <param name="initialCredits">Initial number of credits</param>
        /// <param name="cancellationToken"></param>
        /// <param name="incomingDataCallback">Callback to invoke when SDU is received</param>
        /// <returns>A new Connection-Oriented Channel</returns>
        /// <exception cref="ConnectionOrientedChannelException">Channel could not be Connected</exception>
        public async Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CancellationToken cancellationToken)
        {
            return await CreateCoChannelAsync(slavePsm, sduSize, _defaultCoCSettings.DefaultPduSize, initialCredits, incomingDataCallback, null, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Create a new Connection-Oriented Channel with the device
        /// </summary>
        /// <param name="slavePsm">Slave PSM</param>
        /// <param name="sduSize">SDU size</param>
        /// <param name="initialCredits">Initial number of credits</param>
        /// <param name="cancellationToken"></param>
        /// <param name="incomingDataCallback">Callback to invoke when SDU is received</param>
        /// <param name="creditsCallback">Callback to invoke when the peer indicates that it provides additional credits</param>
        /// <returns>A new Connection-Oriented Channel</returns>
        /// <exception cref="ConnectionOrientedChannelException">Channel could not be Connected</exception>
        public async Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, CancellationToken cancellationToken)
        {
            return await CreateCoChannelAsync(slavePsm, sduSize, _defaultCoCSettings.DefaultPduSize, initialCredits, incomingDataCallback, creditsCallback, null, cancellationToken).ConfigureAwait(false);
        }


        /// <summary>
        /// Create a new Connection-Oriented Channel with the device
        /// </summary>
        /// <param name="slavePsm">Slave PSM</param>
        /// <param name="sduSize">SDU size</param>
        /// <param name="pduSize">PDU size</param>
        /// <param name="initialCredits">Initial number of credits</param>
        /// <param name="incomingDataCallback">Callback to invoke when SDU is received</param>
        /// <param name="creditsCallback">Callback to invoke when the peer indicates that it provides additional credits</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A new Connection-Oriented Channel</returns>
        /// <exception cref="ConnectionOrientedChannelException">Channel could not be Connected</exception>
        public async Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort pduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, CancellationToken cancellationToken)
        {
            return await CreateCoChannelAsync(slavePsm, sduSize, pduSize, initialCredits, incomingDataCallback, creditsCallback, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort pduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, AsyncEventHandler<CoChannelDisconnectEventArgs> onDisconnectHandler, CancellationToken cancellationToken)
        {
            EnsureConnected();

            if (sduSize < CpdConsts.ConnectionOrientedChannels.MinMtu)
                throw new ArgumentOutOfRangeException(nameof(sduSize), $"SDU size must be at least {CpdConsts.ConnectionOrientedChannels.MinMtu} bytes");

            if (pduSize < CpdConsts.ConnectionOrientedChannels.MinMtu)
                throw new ArgumentOutOfRangeException(nameof(pduSize), $"PDU size must be at least {CpdConsts.ConnectionOrientedChannels.MinMtu} bytes");

            CoChannel channel = await CreateHookUpCoChannelAsync(slavePsm, sduSize, pduSize, incomingDataCallback, creditsCallback, onDisconnectHandler, null, cancellationToken).ConfigureAwait(false);

            try
            {
                await channel.ConnectAsync(initialCredits, this._coCConnectTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A channel that failed to connect is removed and disposed so its PSM and CID can
                // be reused; non-channel errors are wrapped as ConnectionOrientedChannelException.
                Logger.Error(ex,$"Error initializing Connection-Oriented channel: {ex.Message}");

                _dynamicChannels.Remove(channel);

                channel.Dispose();

                if (ex is ConnectionOrientedChannelException)
                    ExceptionDispatchInfo.Capture(ex).Throw();

                throw new ConnectionOrientedChannelException(ex.Message, ex);
            }

            return channel;
        }

        private void ValidCoCCidNotInUse(ushort sourceCid)
        {
            foreach (CoChannel channel in _dynamicChannels)
            {
                if (((ICoChannelEx)channel).GetByType<IConnectionOrientedChannel>().Source.Cid == sourceCid)
                    throw new InvalidOperationException($"Connection-Oriented Channel using Source CIS {sourceCid} already Exist");
            }
        }

        private void ValidCoCPsmNotInUse(ushort slavePsm)
        {
            foreach (CoChannel channel in _dynamicChannels)
            {
                if (channel.SlavePsm == slavePsm)
                    throw new InvalidOperationException($"Connection-Oriented Channel using PSM {slavePsm} already Exist");
            }
        }
        #endregion

        #region Connection Parameters and Packet Length

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        T IBleDeviceEx.GetByType<T>()
        {
            if (typeof(T) == typeof(IConnection))
                return _connection as T;

            if (typeof(T) == typeof(IAttController))
                return _connection.GetAttController() as T;

            if (typeof(T) == typeof(ICPDevice))
                return _cpDevice as T;

            if (typeof(T) == typeof(IGattController))
                return _connection.GetGattController() as T;

            if (typeof(T) == typeof(IL2CapSignallingController))
                return _l2CapSignallingController as T;

            return default(T);
        }

        /// <summary>
        /// Get the current Connection Parameters from the target
        /// </summary>
        /// <exception cref="NotConnectedException">Not connected</exception>
        public ConnectionParameters GetConnectionParameters()
        {
            try
            {
                var connection = EnsureConnected();

                return new ConnectionParameters(connection.Parameters);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }
        
        /// <summary>
        /// Set the packet data length of LL transmissions on the current connection for this device
        /// </summary>
        /// <param name="requestedLength">Maximum number of bytes in the L2CAP PDU</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="ArgumentOutOfRangeException">>requestedLength is out of range</exception>
        public async Task UpdatePacketLengthAsync(int requestedLength, CancellationToken cancellationToken)
        {
            EnsureConnected();

            if (requestedLength < LlConsts.PacketDataLength.Min || requestedLength > LlConsts.PacketDataLength.MaxDefault)
                throw new ArgumentOutOfRangeException(nameof(requestedLength),
                    $"Valid range is {LlConsts.PacketDataLength.Min} - {LlConsts.PacketDataLength.MaxDefault}");

            try
            {
                LeSetDataLengthResponse resp = await EnsureConnected().GetHciController()
                    .SetDataLengthAsync((ushort) requestedLength, LlConsts.PacketDataLength.MaxTimeDefaultRecommendedCharacteristicByte,
                        cancellationToken).ConfigureAwait(false);

                if (!resp.IsSuccess)
                    Logger.Warn(
                        $"HCI SetDataLength({requestedLength}, {LlConsts.PacketDataLength.MaxTimeDefaultRecommendedCharacteristicByte}) failed : {resp}");
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// Set the maximum Tx/Rx packet data length of LL transmissions on the current connection for this device using VS command
        /// </summary>
        /// <param name="requestedTxLength">Maximum Tx number of bytes in the L2CAP PDU</param>
        /// <param name="requestedRxLength">Maximum Rx number of bytes in the L2CAP PDU</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="ArgumentOutOfRangeException">requestedLength is out of range</exception>
        /// <remarks>Only supported in Noahlink nle2358 TARG_BLE_REV_HBI and later</remarks>
        public async Task UpdatePacketLengthVSAsync(int requestedTxLength, int requestedRxLength, CancellationToken cancellationToken)
        {
            EnsureConnected();

            try
            {
                LeSetDataLengthResponse resp = await EnsureConnected().GetHciController()
                    .SetDataLengthVSAsync((ushort)requestedTxLength, (ushort)requestedRxLength, cancellationToken).ConfigureAwait(false);

                if (!resp.IsSuccess)
                    Logger.Warn($"HCI SetDataLengthVS({requestedTxLength}, {requestedRxLength}) failed : {resp}");
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// Set connection PHY preferences for this connection.
        /// </summary>
        /// <param name="allPhys"></param>
        /// <param name="txPhys"></param>
        /// <param name="rxPhys"></param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="NotConnectedException">Not connected</exception>
        public async Task SetPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken)
        {
            if (!Enum.IsDefined(typeof(LeAllPhys), allPhys))
                throw new ArgumentException($"PHY preference, {allPhys}, is invalid. allPhys must be defined in LeAllPhys", nameof(allPhys));

            if (!Enum.IsDefined(typeof(LeTxPhys), txPhys))
                throw new ArgumentException($"PHY preference, {txPhys}, is invalid. txPhys must be defined in LeTxPhys", nameof(txPhys));

            if (!Enum.IsDefined(typeof(LeRxPhys), rxPhys))
                throw new ArgumentException($"PHY preference, {rxPhys}, is invalid. rxPhys must be defined in LeRxPhys", nameof(rxPhys));

            try
            {
                LeSetPhyResponse resp =
                    await EnsureConnected().GetHciController()
                        .LeSetPhyAsync(allPhys, txPhys, rxPhys, cancellationToken).ConfigureAwait(false);

                if (!resp.IsSuccess)
                    Logger.Warn($"HCI LeSetPhy({allPhys}, {txPhys}, {rxPhys}) failed : {resp}");
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// Read the current PHY information.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <exception cref="NotConnectedException">Not connected</exception>
        public async Task ReadPhyAsync(CancellationToken cancellationToken)
        {
            try
            {
                LeReadPhyResponse resp = await EnsureConnected().GetHciController().LeReadPhyAsync(cancellationToken).ConfigureAwait(false);

                if (!resp.IsSuccess)
                    Logger.Warn($"HCI LeReadPhy() failed : {resp}");
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// Read the RPA of a connecting peer's Resolvable Private Address based on the peer's IRK 
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Device Identity is null, IRK Resolving Hardware not supported or device does not use IRK</exception>
        public async Task<AddressWithoutType> ReadPeerResolvablePrivateAddressAsync(CancellationToken cancellationToken)
        {
            EnsureConnected();

            if (this.SecurityManager.DeviceIdentity == null || this.SecurityManager.DeviceIdentity.Address == null)
                throw new InvalidOperationException("DeviceIdentity is null");

            try
            {
                LeReadPeerResolvableAddressResponse resp = await EnsureConnected().GetHciController()
                    .LeReadPeerResolvableAddressAsync(this.SecurityManager.DeviceIdentity.Address, cancellationToken).ConfigureAwait(false);

                if (!resp.IsSuccess)
                {
                    Logger.Warn($"HCI ReadPeerResolvablePrivateAddress({_address}) failed : {resp}");

                    throw new InvalidOperationException($"Failed to read peer RPA: {HciErrorCodeMapper.MapErrorCodeToString(resp.Status)}");
                }

                return resp.PeerResolvableAddress;
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                return null;
            }
        }

        /// <summary>
        /// Read the RPA of the local device for a connection based on the peer's IRK
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Device Identity is null IRK Resolving Hardware not supported or device does not use IRK</exception>
        public async Task<AddressWithoutType> ReadLocalResolvablePrivateAddressAsync(CancellationToken cancellationToken)
        {
            EnsureConnected();

            if (this.SecurityManager.DeviceIdentity == null || this.SecurityManager.DeviceIdentity.Address == null)
                throw new InvalidOperationException("DeviceIdentity is null");

            try
            {
                LeReadLocalResolvableAddressResponse resp = await EnsureConnected().GetHciController()
                    .LeReadLocalResolvableAddressAsync(this.SecurityManager.DeviceIdentity.Address, cancellationToken).ConfigureAwait(false);

                if (!resp.IsSuccess)
                {
                    Logger.Warn($"HCI ReadLocalResolvablePrivateAddress({_address}) failed : {resp}");

                    throw new InvalidOperationException($"Failed to read local RPA: {HciErrorCodeMapper.MapErrorCodeToString(resp.Status)}");
                }

                return resp.LocalResolvableAddress;
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                return null;
            }
        }

        private async Task SetConnectionSlotCSSAsync(ushort slotIndex, CancellationToken cancellationToken)
        {
            try
            {
                CssSlotChangeResponse resp = await EnsureConnected().GetHciController()
                    .SetConnectionSlotCSSAsync(slotIndex, cancellationToken).ConfigureAwait(false);

                if (!resp.IsSuccess)
                    Logger.Warn($"HCI SetConnectionSlotCSS({slotIndex} failed : {resp}");
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        #endregion

        #region Connect/Disconnect

        /// <summary>
        /// Create Connection to device.
        /// </summary>
        /// <param name="minConnectionInterval">Minimum connection interval in milliseconds</param>
        /// <param name="maxConnectionInterval">Maximum connection interval in milliseconds</param>
        /// <param name="latency">Slave latency (in number of consecutive events)</param>
        /// <param name="highPriority">High priority connection (Less than 8.75 milliseconds between connection events)</param>
        /// <param name="supervisionTimeout">Supervision timeout in milliseconds</param>
        /// <param name="filterPolicy">Determines what formal connection requests will be processed and what scannable undirected advertising will be responded to</param>
        /// <param name="cancellationToken"></param>
        /// <param name="phy2M">Request 2MS Phy connection</param>
        /// <exception cref="AlreadyConnectedException">Connection already exist</exception>
        /// <exception cref="BondingAuthException">Bonding failed</exception>
        /// <exception cref="ConnectException">Other Connection Exception</exception>
        /// <exception cref="ConnectionCapacityException">Out of connections</exception>
        /// <exception cref="ConnectionCancelException">Connection canceled</exception>
        /// <exception cref="CPDTimeoutException">Connect timeout</exception>
        /// <see cref="UsbNotConnectedException">NoahLINK Wireless disconnected</see>

        public async Task ConnectAsync(double minConnectionInterval, double maxConnectionInterval, ushort latency,
            bool highPriority, ushort supervisionTimeout, CancellationToken cancellationToken,
            LeExtendedConnectFilterPolicy filterPolicy = LeExtendedConnectFilterPolicy.UseGivenPeerAddress, bool phy2M = false)
        {
            await ConnectAsync(minConnectionInterval, maxConnectionInterval, latency, highPriority, supervisionTimeout, filterPolicy, null, false, cancellationToken, phy2M).ConfigureAwait(false);
        }

        private async Task UpdateConnectionEventLengthForAllDevices(bool useDefaultCE = true, CancellationToken cancellationToken = default)
        {
            foreach (IBleDevice device in _cpDevice.DeviceAccess.GetConnectedDevices())
            {  
                ConnectionParameters cp = null;

                try
                {
                    cp = device.GetConnectionParameters();
                }
                catch (Exception ex)
                {
                    Logger.Error($"{ex}");
                }

                if (cp != null)
                {  
                    // Default mode sets the CE length from the interval with factor 0.5; the other
                    // mode sets the CE length to the full interval. Interval and latency are left
                    // unchanged.
                    double ceLengthMs = useDefaultCE ? 
                        CpdInternalConsts.Connect.GetDefaultCeLength(cp.Interval, 0.5) : 
                        cp.Interval;

                    Logger.Debug((useDefaultCE ? "Reducing CE Length" : "Increasing CE Length") + ": " +
                    $"connection handle: {device.ConnectionHandle}, setting CE Length to: {ceLengthMs} ms");

                    try
                    {
                        await device.UpdateConnectionParametersMsAsync(
                            cp.Interval,
                            cp.Interval,
                            cp.Latency,
                            cp.SupervisionTimeout,
                            0.625,
                            ceLengthMs,
                            cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"{ex}");
                    }
                }
             }
        }

        /// <summary>
        /// Create Connection to device.
        /// </summary>
        /// <param name="minConnectionInterval">Minimum connection interval in milliseconds</param>
        /// <param name="maxConnectionInterval">Maximum connection interval in milliseconds</param>
        /// <param name="latency">Slave latency (in number of consecutive events)</param>
        /// <param name="highPriority">High priority connection (Less than 8.75 milliseconds between connection events)</param>
        /// <param name="supervisionTimeout">Supervision timeout in milliseconds</param>
        /// <param name="filterPolicy">Determines what formal connection requests will be processed and what scannable undirected advertising will be responded to</param>
        /// <param name="eventHandlerSetupCallback">
        /// Optional callback, null for no callback, invoked when event handler can be attached before
        /// connect phase is done. Null disables the callback (default)
        /// </param>
        /// <param name="skipBondingAfterConnect">
        /// Don't bond with device if it is known (default = false).
        /// Setting this to true will remove any existing bonding information for this device so that
        /// pairing will occur next time the SecurityManager attempts to secure the link.
        /// </param>
        /// <param name="cancellationToken"></param>
        /// <param name="phy2M">Request 2MS Phy connection</param>
        /// <exception cref="AlreadyConnectedException">Connection already exist</exception>
        /// <exception cref="BondingAuthException">Bonding failed</exception>
        /// <exception cref="ConnectException">Other Connection Exception</exception>
        /// <exception cref="ConnectionCapacityException">Out of connections</exception>
        /// <exception cref="ConnectionCancelException">Connection canceled</exception>
        /// <exception cref="CPDTimeoutException">Connect timeout</exception>
        /// <see cref="UsbNotConnectedException">NoahLINK Wireless disconnected</see>
        public async Task ConnectAsync(double minConnectionInterval, double maxConnectionInterval, ushort latency,
            bool highPriority, ushort supervisionTimeout, LeExtendedConnectFilterPolicy filterPolicy,
            EventHandlerSetupCallback eventHandlerSetupCallback, bool skipBondingAfterConnect, CancellationToken cancellationToken, bool phy2M = false)
        {
            ConnectionPhyParameters phy2MParams = null;

            ConnectionPhyParameters phy1MParams = new ConnectionPhyParameters(
                CpdInternalConsts.Connect.DefaultConnectScanInterval,
                CpdInternalConsts.Connect.DefaultConnectScanWindow,
                minConnectionInterval,
                maxConnectionInterval,
                latency, 
                supervisionTimeout, 
                (ushort)1, 
                Convert.ToUInt16(_cpDevice.GetMaxCeLength(highPriority)));

            if (phy2M)
            {
                // We know that we want to use LE 2M Phy, mu or ms values, they don't matter
                phy2MParams = new ConnectionPhyParameters(phy1MParams);
            }                

            await ConnectAsync(phy1MParams, phy2MParams, highPriority, filterPolicy, cancellationToken, eventHandlerSetupCallback, skipBondingAfterConnect).ConfigureAwait(false);
        }

        private LeExtendedConnectionPhyParameters getLeExtendedConnectionPhyParameters(ConnectionPhyParameters phy1MParams)
        {
            return new LeExtendedConnectionPhyParameters(
                ParameterUnitConverter.ScanWindowMsToUnits(phy1MParams.ScanIntervalMs),
                ParameterUnitConverter.ScanWindowMsToUnits(phy1MParams.ScanWindowMs),
                ParameterUnitConverter.ConnIntervalMsToUnits(phy1MParams.ConnIntervalMinMs),
                ParameterUnitConverter.ConnIntervalMsToUnits(phy1MParams.ConnIntervalMaxMs),
                phy1MParams.ConnLatency,
                ParameterUnitConverter.ConnSupervisionTimeoutMsToUnits(phy1MParams.SupervisionTimeoutMs),
                phy1MParams.MinCeLength,
                phy1MParams.MaxCeLength);
        }

        /// <summary>
        /// Create Connection to device using specified Phy parameters
        /// </summary>
        /// <param name="phy1MParams">Phy 1M connection parameters</param>
        /// <param name="phy2MParams">Phy 2M connection parameters</param>
        /// <param name="highPriority">High priority connection (Less than 8.75 milliseconds between connection events)</param>
        /// <param name="filterPolicy">Determines what formal connection requests will be processed and what scannable undirected advertising will be responded to</param>
        /// <param name="eventHandlerSetupCallback">
        /// Optional callback, null for no callback, invoked when event handler can be attached before
        /// connect phase is done. Null disables the callback (default)
        /// </param>
        /// <param name="skipBondingAfterConnect">
        /// Don't bond with device if it is known (default = false).
        /// Setting this to true will remove any existing bonding information for this device so that
        /// pairing will occur next time the SecurityManager attempts to secure the link.
        /// </param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="AlreadyConnectedException">Connection already exist</exception>
        /// <exception cref="BondingAuthException">Bonding failed</exception>
        /// <exception cref="ConnectException">Other Connection Exception</exception>
        /// <exception cref="ConnectionCapacityException">Out of connections</exception>
        /// <exception cref="ConnectionCancelException">Connection canceled</exception>
        /// <exception cref="CPDTimeoutException">Connect timeout</exception>
        /// <see cref="UsbNotConnectedException">NoahLINK Wireless disconnected</see>
        public async Task ConnectAsync(ConnectionPhyParameters phy1MParams, ConnectionPhyParameters phy2MParams, bool highPriority, LeExtendedConnectFilterPolicy filterPolicy, 
            CancellationToken cancellationToken, EventHandlerSetupCallback eventHandlerSetupCallback = null, bool skipBondingAfterConnect = false)
        {
            LeExtendedConnectionPhyParameters phy1MNle2358 = null;
            LeExtendedConnectionPhyParameters phy2MNle2358 = null;

            if (phy1MParams != null)
            {
                phy1MNle2358 = getLeExtendedConnectionPhyParameters(phy1MParams);
            }

            if (phy2MParams != null)
            {
                phy2MNle2358 = getLeExtendedConnectionPhyParameters(phy2MParams);
            }

            await ConnectAsync_Mu(phy1MNle2358, phy2MNle2358, highPriority, filterPolicy, cancellationToken, eventHandlerSetupCallback, skipBondingAfterConnect).ConfigureAwait(false);
        }

        public bool IsPreBondingPrivacy()
        {
            // True when an IRK is in use but this device is neither bonded nor on the identity
            // list, that is, a one-time connection before bonding.
            return _cpDevice.IsUsingIrk &&

                    (this.SecurityManager.DeviceIdentity == null ||

                    (!this.SecurityManager.DeviceIdentity.BondingUsed &&

                    !_cpDevice.IsDeviceOnDeviceIdentityList(this.SecurityManager.DeviceIdentity)));
        }

        /// <summary>
        /// Create Connection to device.
        /// </summary>
        /// <param name="phy1MParams">Phy 1M connection parameters</param>
        /// <param name="phy2MParams">Phy 2M connection parameters</param>
        /// <param name="highPriority">High priority connection (Less than 8.75 milliseconds between connection events)</param>
        /// <param name="filterPolicy">Determines what formal connection requests will be processed and what scannable undirected advertising will be responded to</param>
        /// <param name="eventHandlerSetupCallback">
        /// Optional callback, null for no callback, invoked when event handler can be attached before
        /// connect phase is done. Null disables the callback (default)
        /// </param>
        /// <param name="skipBondingAfterConnect">
        /// Don't bond with device if it is known (default = false).
        /// Setting this to true will remove any existing bonding information for this device so that
        /// pairing will occur next time the SecurityManager attempts to secure the link.
        /// </param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="AlreadyConnectedException">Connection already exist</exception>
        /// <exception cref="BondingAuthException">Bonding failed</exception>
        /// <exception cref="ConnectException">Other Connection Exception</exception>
        /// <exception cref="ConnectionCapacityException">Out of connections</exception>
        /// <exception cref="ConnectionCancelException">Connection canceled</exception>
        /// <exception cref="CPDTimeoutException">Connect timeout</exception>
        /// <see cref="UsbNotConnectedException">NoahLINK Wireless disconnected</see>
        public async Task ConnectAsync_Mu(LeExtendedConnectionPhyParameters phy1MParams, LeExtendedConnectionPhyParameters phy2MParams, bool highPriority,
            LeExtendedConnectFilterPolicy filterPolicy, CancellationToken cancellationToken, EventHandlerSetupCallback eventHandlerSetupCallback = null, bool skipBondingAfterConnect = false)
        {
            await EnsureConnectIsPossibleAsync(cancellationToken).ConfigureAwait(false);

            // Set up default connection parameters
            var defaultConnectionPhyParameters = new LeExtendedConnectionPhyParameters(
            (ushort)CpdInternalConsts.Connect.DefaultConnectScanInterval,
                (ushort)CpdInternalConsts.Connect.DefaultConnectScanWindow,
                CpdInternalConsts.Connect.DefaultConnectIntervalMin,
                CpdInternalConsts.Connect.DefaultConnectIntervalMax,
                CpdInternalConsts.Connect.DefaultConnectLatency, CpdInternalConsts.Connect.DefaultConnectSupervisionTimeout,
                CpdInternalConsts.Connect.DefaultMinCeLength,
                CpdInternalConsts.Connect.DefaultMaxCeLength);

            // Create the phy1MParams if it was not provided
            if (phy1MParams == null)
            {
                phy1MParams = new LeExtendedConnectionPhyParameters(defaultConnectionPhyParameters);
            }

            // Validate Phy 1M parameters
            ParameterValidators.ValidateConnectionParameters(
                phy1MParams.ConnIntervalMin, 
                phy1MParams.ConnIntervalMax, 
                phy1MParams.ConnLatency, 
                phy1MParams.SupervisionTimeout, 
                phy1MParams.MinCeLength,
                phy1MParams.MaxCeLength);

            ValidateCanConnect(phy1MParams.ConnIntervalMin, phy1MParams.ConnIntervalMax, highPriority);

            // Validate Phy 2M parameters, if provided
            if (phy2MParams != null)
            {
                ParameterValidators.ValidateConnectionParameters(
                    phy2MParams.ConnIntervalMin,
                    phy2MParams.ConnIntervalMax,
                    phy2MParams.ConnLatency,
                    phy2MParams.SupervisionTimeout,
                    phy2MParams.MinCeLength,
                    phy2MParams.MaxCeLength);

                ValidateCanConnect(phy2MParams.ConnIntervalMin, phy2MParams.ConnIntervalMax, highPriority);
            }

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, 
                    $"CPD Connect({_address}):\r\n" +
                $"\tphy1MParams             : {phy1MParams}\r\n" +
                $"\tphy2MParams             : " + (phy2MParams != null ? phy2MParams.ToString() : "None") + "\r\n" +
                "\thighPriority            : " + (highPriority ? "Yes" : "No") + "\r\n" +
                "\teventHandlerCallback    : " + (eventHandlerSetupCallback == null ? "<none>" : "Yes") + "\r\n" +
                $"\tskipBondingAfterConnect : {skipBondingAfterConnect}");
            }

            // Checked again after EnsureConnectIsPossibleAsync, because validation and logging sit
            // between the two checks.
            if (_controller.Hci.ConnectInProgress)
            {
                Logger.Error("Cannot execute more than one Connect call at the same time (Connect)");

                throw new ConnectException(ConnectFailPhase.ConnectPhase, "Cannot execute more than one Connect call at the same time");
            }

            // Stored before the connect so that later connection-parameter updates and validation
            // use the same priority.
            _isHighPriority = highPriority;

            if (eventHandlerSetupCallback != null)
            {
                try
                {
                    Logger.Debug("Connect: Invoking user callback to setup handlers");

                    eventHandlerSetupCallback(this);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Connect: User callback threw exception");

                    throw new CPDException("User callback threw exception", ex);
                }

                // The user callback must leave the device undisposed and unconnected, because the
                // connect below relies on both.
                if (IsDisposed)
                    throw new InvalidOperationException("Device is disposed after user callback to setup handlers was invoked");

                if (IsConnected)
                    throw new InvalidOperationException("Device is connected after user callback to setup handlers was invoked");
            }

            // Pause scanning while connecting to avoid receiving two socket messages pr event (connect and scan report)
            bool wasScanning = await _cpDevice.PauseScanningAsync(cancellationToken).ConfigureAwait(false);
            DateTime scanInterruptTime = DateTime.Now;

            if (wasScanning)
                Logger.Debug("Scan paused while connecting");

            bool connectPhaseDone = false;

            try
            {
                try
                {
                    try
                    {
                        CreateConnectionFlags flags = GetConnectionFlags(highPriority);

                        // A resolvable private address is used when an IRK is in use
                        OwnAddressType ownAddressType = _cpDevice.IsUsingIrk
                            ? OwnAddressType.CurrentIrkResolvablePrivateAddressOrRandomAddress
                            : OwnAddressType.Random;

                        Address ourOtaAddress = await _cpDevice.GetLocalBluetoothAddressAsync(cancellationToken).ConfigureAwait(false);

                        // For all "new" devices, BondingUsed is false, we need a special case here for a one time only (pre bonded) connection
                        if (IsPreBondingPrivacy())
                        {
                            //Override ownAddressType for this special condition
                            ownAddressType = OwnAddressType.Random;

                            //Generate and set a new random address
                            ourOtaAddress = await _cpDevice.SetRandomRpaFromIrkAsync(cancellationToken).ConfigureAwait(false);
                        }

                        // Setup GAP to print resolved address information
                        await _cpDevice.SetupAddressResolutionAsync(this.SecurityManager.DeviceIdentity, cancellationToken).ConfigureAwait(false);

                        Address peerAddress = _securityManager.GetPeerAddressForConnect(_address);

                        //Set all devices connected with pysical state high prio to low --> decrease CE Lengths
                        await UpdateConnectionEventLengthForAllDevices(true, cancellationToken).ConfigureAwait(false);

                        CreateConnectionResponse response = await _controller.Hci.LeExtendedCreateConnectionAsync(
                            new CreateConnectionParameters(
                                filterPolicy, ownAddressType,
                                ourOtaAddress,
                                peerAddress,
                                phy1MParams,
                                phy2MParams,
                                flags,
                                conn =>
                                {
                                    // Each handler is removed before it is added so that a reused
                                    // connection object never ends up with the same handler
                                    // attached twice.
                                    conn.OnDisconnect -= FireOnDisconnectEventEventAsync;
                                    conn.OnDisconnect += FireOnDisconnectEventEventAsync;

                                    // Set up signalling channel (needed in CPD to set parameters for minmu and maxmu)
                                    conn.OnL2CapSignalling -= OnL2CapConnectionUpdateHandlerAsync;
                                    conn.OnL2CapSignalling += OnL2CapConnectionUpdateHandlerAsync;

                                    conn.OnConnectionParametersUpdated -= FireOnConnectionParametersUpdatedEventAsync;
                                    conn.OnConnectionParametersUpdated += FireOnConnectionParametersUpdatedEventAsync;

                                    conn.OnMtuSizeChange -= FireOnMtuSizeChangeEventAsync;
                                    conn.OnMtuSizeChange += FireOnMtuSizeChangeEventAsync;

                                    // Wire up handlers before connection handle is returned, not strictly necessary
                                    // to wire up here, but let's do it like this as a sanity check
                                    conn.OnSecurityRequest -= _securityManager.GetSecurityRequestHandler();
                                    conn.OnSecurityRequest += _securityManager.GetSecurityRequestHandler();

                                    conn.OnSmpError -= _securityManager.GetSmpErrorHandler();
                                    conn.OnSmpError += _securityManager.GetSmpErrorHandler();

                                    // SetConnection runs inside the pre-connection callback so
                                    // that notification, indication and channel-request handlers
                                    // are in place before the connection handle is returned.
                                    SetConnection(conn);

                                    Logger.Debug($"Pre-connection event handlers set up");
                                }), cancellationToken).ConfigureAwait(false);

                        if (response.IsSuccess)
                        {
                            connectPhaseDone = true;

                            // Now redirect connection events so that they don't all go through NooAhLink-CPD 
                            _connection.ThrottleEvents = false;

                            _cpDevice.DeviceAccess.AddDevice(this);

                            (_cpDevice.GattServer as IGattServerInternal).OnDeviceConnected(ConnectionHandle, this.SecurityManager.DeviceIdentity?.BondingUsed ?? false);
                        }
                        else
                        {
                            if (response.Response == null)
                                throw new ConnectException(ConnectFailPhase.ConnectPhase, "Invalid connection");

                            if (response.Response.Status == (byte)HciErrorCode.ConnectionAcceptTimeoutExceeded)
                                throw new CPDTimeoutException(Mappers.MapConnectFailPhase(response.Response.ConnectFailPhase), "Error connecting to device");

                            if (response.Response.Status == (byte)HciErrorCode.ConnectionFailedToBeEstablished)
                                throw new ConnectException(Mappers.MapConnectFailPhase(response.Response.ConnectFailPhase), "Connection failed to be established");

                            if (response.Response.WasCanceled)
                                throw new ConnectionCancelException("Connection request canceled");

                            throw new ConnectException(Mappers.MapConnectFailPhase(response.Response.ConnectFailPhase), "Error connecting to device: {0}", response.Response.StatusMessage);
                        }
                    }
                    catch (OutOfHighPriorityConnectionsException ex)
                    {
                        throw new ConnectionCapacityException(ex.Message);
                    }
                    catch (SmpDeviceException ex)
                    {
                        // A pairing failure leaves a half-secured link, so the link is dropped
                        // first; the disconnect is best effort and never throws.
                        await DisconnectOnUsersBehalfAsync(cancellationToken).ConfigureAwait(false);

                        if (ex.ErrorCode == HciErrorCode.LMPResponseTimeoutOrLLResponseTimeout)
                        {
                            // A pairing timeout after the link was established is reported as a
                            // pairing failure, one before it as a connect timeout.
                            if (connectPhaseDone)
                                throw new InvalidPairingException("Pairing failed", ex);

                            // Connect timeout in this case (pairing timeout)
                            throw new CPDTimeoutException(ConnectFailPhase.NotFailed, "Connect timeout", ex);
                        }

                        // Generic
                        throw new BondingAuthException(ex.Message, ex);
                    }
                    catch (ConnectException)
                    {
                        throw;
                    }
                    catch (HciTimeoutException)
                    {
                        throw new ConnectException(ConnectFailPhase.ConnectPhase, "Connect cancelled due to timeout");
                    }
                    catch (Exception ex)
                    {
                        throw new ConnectException(ConnectFailPhase.ConnectPhase, ex.Message, ex);
                    }
                }
                finally
                {
                    // Un-Do Pre-bonding Privacy
                    if (IsPreBondingPrivacy())
                    {
                        await _cpDevice.SetLocalBluetoothAddressAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // Restore scanning if we paused it
                    if (wasScanning && !_cpDevice.IsScanning && scanInterruptTime > _cpDevice.LastScanStop)
                    {
                        await _cpDevice.ResumeScanningAsync(cancellationToken).ConfigureAwait(false);
                        Logger.Debug("Scan resumed after connect");
                    }

                    // Undoes the earlier shortening of CE length on the other connections; with
                    // only this device connected there is nothing to restore.
                    if (_cpDevice.DeviceAccess.GetConnectedDevices().Count() > 1)
                    { 
                        await UpdateConnectionEventLengthForAllDevices(false, cancellationToken).ConfigureAwait(false);
                    }

                    //Workaround: Set packet length Tx/Rx to minimum after pairing
                    //This will optimize connection interval sets by lowering bloom size to 74 on nle2358
                    //This change will enable NOAHLink NLE2358 to accept an ATT-MTU size of 512
                    //With connection interval of 83.5 mS and 64 bluetooth packets pr interval,
                    //throughput < 4 kBytes/S will be achievable on NOAHLink-NLE2358
                    //Testing supports that 512 byte attribute sets without response can use a maximum of 
                    //approx. 92% of unused bloom (81/88)
                    
                    //The minimum tx/rx packet length must be applied dependent on the targeted connection interval,
                    //application architecture and memory use, in particular if Long Transfer PDU's are used.
                    //Fine-tuning might be needed in an application to sustain throughput 
                    if (!IsHighPriority && IsConnected)
                    {
                        // Low-priority connections get the 27-byte minimum Tx/Rx packet length
                        // after connecting; see the notes above. A failed connect has no link to
                        // set it on.
                        await UpdatePacketLengthVSAsync(27, 27, cancellationToken).ConfigureAwait(false);                
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// Setup internal structures to use an existing open connection, typically used when connection has been made
        /// through HCI layer
        /// </summary>
        /// <param name="connection">Invalid, see exception message</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void ConnectExistingOpenConnection(IConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            SetConnection(connection);

            // Now redirect connection events so that they don't all go through NooAhLink-CPD 
            _connection.ThrottleEvents = false;
        }

        private void SetConnection(IConnection connection)
        {
            _connection = connection;

            _address = connection.PeerAddress;

            _l2CapSignallingController = _connection.GetController<IL2CapSignallingController>();
            _l2CapSignallingController.Settings = _defaultCoCSettings;
            _l2CapSignallingController.OnCreateChannelRequest -= SignallingControllerOnCreateChannelRequestAsync;
            _l2CapSignallingController.OnCreateChannelRequest += SignallingControllerOnCreateChannelRequestAsync;

            var attController = _connection.GetController<IAttController>();
            attController.OnNotification -= Att_OnNotificationAsync;
            attController.OnNotification += Att_OnNotificationAsync;
            attController.OnIndication -= Att_OnIndicationAsync;
            attController.OnIndication += Att_OnIndicationAsync;
        }

        private async Task SignallingControllerOnCreateChannelRequestAsync(object sender,
            DynamicChannelCreateRequestEventArgs e, CancellationToken cancellationToken)
        {
            Logger.Debug($"Connection-Oriented Channel Connection Request received: {e.DestinationChannelData}");

            var handler = OnCoCConnectionRequest;

            if (handler != null)
            {
                var sourceParms =
                    new SourceCoCConnectionParms(e.Psm, e.DestinationChannelData.Cid,
                        e.DestinationChannelData.SduSize, e.DestinationChannelData.PduSize,
                        e.DestinationChannelData.Credits);

                var destinationParms = new CoCConnectionParms(e.LocalChannelData.Cid,
                    e.LocalChannelData.SduSize, e.LocalChannelData.MpsSize,
                    e.LocalChannelData.Credits);

                try
                {
                    // The acceptor is only usable during the handler call; it is disposed
                    // afterwards, so accepting later cannot work.
                    using (var acceptor = new ChannelAcceptor(this, e))
                    {
                        var args = new CoCConnectionRequestArgs(this, acceptor, sourceParms, destinationParms);

                        await handler(args, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Exception in OnCoCConnectionRequest callback: {ex.Message}");
                }
            }
            else
                Logger.Debug($"Connection-Oriented Channel Connection Request rejected No handler defined (OnCoCConnectionRequest)");
        }

        private async Task<ICoChannel> ChannelAcceptCallbackAsync(ushort psm, CoCConnectionParms destinationParms,
            DynamicChannelCreateRequestEventArgs channelRequestArgs, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback,
            CancellationToken cancellationToken)
        {
            // Refuses a second channel on a PSM that is already in use by this device.
            ValidCoCPsmNotInUse(psm);

            ushort mpsSize = destinationParms.PduSize;
            ushort sduSize = destinationParms.SduSize;

            IConnectionOrientedChannel coChannel = channelRequestArgs.AcceptConnection(destinationParms.Cid,
                mpsSize, sduSize, destinationParms.Credits);

            return await CreateHookUpCoChannelAsync(psm, sduSize, mpsSize, incomingDataCallback, creditsCallback, null, coChannel, cancellationToken).ConfigureAwait(false);
        }

        private async Task<CoChannel> CreateHookUpCoChannelAsync(ushort psm, ushort sduSize, ushort pduSize,
            CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, 
            AsyncEventHandler<CoChannelDisconnectEventArgs> onDisconnectHandler, IConnectionOrientedChannel coChannel, CancellationToken cancellationToken)
        {
            var channel = await CoChannel.CreateAsync(this,
                _connection.GetController<IL2CapSignallingController>(),
                coChannel, psm, sduSize, pduSize,
                _controller.Options, CoChannelDisconnect, cancellationToken).ConfigureAwait(false);

            channel.OnCocDataReceived = incomingDataCallback;
            channel.OnCreditsAvailable = creditsCallback;
            channel.OnDisconnected += OnDynamicChannelDisconnectedAsync;

            if (onDisconnectHandler != null)
                channel.OnDisconnected += onDisconnectHandler;

            _dynamicChannels.Add(channel);

            return channel;
        }

        private Task OnDynamicChannelDisconnectedAsync(object sender, CoChannelDisconnectEventArgs e,
            CancellationToken cancellationToken)
        {
            IConnectionOrientedChannel coChannel = ((ICoChannelEx) e.Channel).GetByType<IConnectionOrientedChannel>();

            // Frees the local CID in the signalling controller when a channel ends.
            if (coChannel != null)
                _l2CapSignallingController.RemoveChannel(coChannel.Destination.Cid);

            return Task.CompletedTask;
        }

        private static void ChannelRejectCallback(DynamicChannelCreateRequestEventArgs channelRequestArgs,
            ConnectionRejectReason reason)
        {
            channelRequestArgs.RejectConnection(ConnectionRejectReasonMapper.ConnectionRejectReasonToL2CapResult(reason));
        }

        private async Task EnsureConnectionsCanBeCreatedAsync(int numberOfConnections, CancellationToken cancellationToken)
        {
            // More than two simultaneous connections require a minimum firmware version.
            if (numberOfConnections > 2)
                await _cpDevice.NeedFirmwareVersionAsync(CpdInternalConsts.FirmwareVersions.VersionNeededForMoreThanTwoConnections, "in order to create more than two simultaneously connections", cancellationToken).ConfigureAwait(false);
        }

        private static CreateConnectionFlags GetConnectionFlags(bool highPriority)
        {
            CreateConnectionFlags flags = CreateConnectionFlags.Default;
            if (highPriority)
                flags |= CreateConnectionFlags.HighPriorityConnection;
            return flags;
        }

        private void CoChannelDisconnect(CoChannel channel)
        {
            _dynamicChannels.Remove(channel);
        }

        /// <summary>
        /// Cancel an existing connect() operation since maximum time for transferring the connection packet was exceeded.
        /// Used in HCI/LL interference testing when connection packet transfer cannot be guaranteed within LL slot timing,
        /// i.e to simulate timeout event.
        /// To abort an ongoing connection, but the actual connection packet transfer is quaranteed to complete in time, use DisconnectAsync()
        /// allowing reliable connection packet transfer + graceful link-loss
        /// </summary>
        /// <param name="cancellationToken"></param>
        public async Task CancelConnectionAsync(CancellationToken cancellationToken)
        {
            if (!IsDisposed)
                await _cpDevice.CancelConnectionAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Disconnect from device
        /// </summary>
        /// <exception cref="HciTimeoutException">Timeout waiting for disconnect</exception>
        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            if (!IsDisposed)
            { 
                if (IsConnected) 
                {
                    await DisconnectInternalAsync(0x13, true, cancellationToken).ConfigureAwait(false); // User terminated Connection
                }
                else
                {
                    Logger.Warn("Disconnect: Device not connected");
                }
            }
        }

        #endregion

        #region Connection Parameters

        /// <summary>
        /// Set the connection parameters that you want to use on the connection. Once the new parameters have taken
        /// effect the events ConnectionParametersUpdated and ConnectionParametersUpdateRequested will be fired.
        /// </summary>
        /// <param name="minConnectionIntervalMs">in milliseconds</param>
        /// <param name="maxConnectionIntervalMs">in milliseconds</param>
        /// <param name="latency">in number of slave events</param>
        /// <param name="supervisionTimeoutMs">in milliseconds</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="ArgumentOutOfRangeException">Parameter is out of range</exception>
        /// <exception cref="BadHCICommandParameterException">Parameter in command is invalid</exception>
        /// <exception cref="ConnectException">Invalidate connection configuration</exception>
        /// <exception cref="ConnectionCollisionRejectException">Some command collision</exception>
        /// <exception cref="CPDException">LL status is unknown</exception>
        /// <exception cref="FeatureNotSupportedException">Feature is not supported</exception>
        /// <exception cref="HciException">Invalid connection handle</exception>
        /// <exception cref="HciTimeoutException">Command timeout, response not received</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="ResourceException">Other error</exception>
        /// <exception cref="UnsupportedParameterValueException">The value is unsupported</exception>
        public async Task UpdateConnectionParametersMsAsync(double minConnectionIntervalMs,
            double maxConnectionIntervalMs, ushort latency, ushort supervisionTimeoutMs,
            CancellationToken cancellationToken)
        {
            await UpdateConnectionParametersMuAsync(
                ParameterUnitConverter.ConnIntervalMsToUnits(minConnectionIntervalMs),
                ParameterUnitConverter.ConnIntervalMsToUnits(maxConnectionIntervalMs),
                latency, ParameterUnitConverter.ConnSupervisionTimeoutMsToUnits(supervisionTimeoutMs), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Set the connection parameters that you want to use on the connection. Once the new parameters have taken
        /// effect the events ConnectionParametersUpdated and ConnectionParametersUpdateRequested will be fired.
        /// </summary>
        /// <param name="minConnectionIntervalMs">in milliseconds</param>
        /// <param name="maxConnectionIntervalMs">in milliseconds</param>
        /// <param name="latency">in number of slave events</param>
        /// <param name="supervisionTimeoutMs">in milliseconds</param>
        /// <param name="minCeLengthMs">in milliseconds</param>
        /// <param name="maxCeLengthMs">in milliseconds</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="ArgumentOutOfRangeException">Parameter is out of range</exception>
        /// <exception cref="BadHCICommandParameterException">Parameter in command is invalid</exception>
        /// <exception cref="ConnectException">Invalidate connection configuration</exception>
        /// <exception cref="ConnectionCollisionRejectException">Some command collision</exception>
        /// <exception cref="CPDException">LL status is unknown</exception>
        /// <exception cref="FeatureNotSupportedException">Feature is not supported</exception>
        /// <exception cref="HciException">Invalid connection handle</exception>
        /// <exception cref="HciTimeoutException">Command timeout, response not received</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="ResourceException">Other error</exception>
        /// <exception cref="UnsupportedParameterValueException">The value is unsupported</exception>
        public async Task UpdateConnectionParametersMsAsync(double minConnectionIntervalMs,
            double maxConnectionIntervalMs, ushort latency, ushort supervisionTimeoutMs,
            double minCeLengthMs, double maxCeLengthMs, CancellationToken cancellationToken)
        {
            await UpdateConnectionParametersMuAsync(
                ParameterUnitConverter.ConnIntervalMsToUnits(minConnectionIntervalMs),
                ParameterUnitConverter.ConnIntervalMsToUnits(maxConnectionIntervalMs),
                latency, ParameterUnitConverter.ConnSupervisionTimeoutMsToUnits(supervisionTimeoutMs), 
                ParameterUnitConverter.CeLengthMsToUnits(minCeLengthMs),
                ParameterUnitConverter.CeLengthMsToUnits(maxCeLengthMs),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Set the connection parameters that you want to use on the connection. Once the new parameters have taken
        /// effect the events ConnectionParametersUpdated and ConnectionParametersUpdateRequested will be fired.
        /// minCeLength und maxCeLength set with equation according to connection type (highpriority/lowpriority)
        /// </summary>
        /// <param name="minConnectionInterval">in mu</param>
        /// <param name="maxConnectionInterval">in mu</param>
        /// <param name="latency">in number of slave events</param>
        /// <param name="supervisionTimeout">in mu</param>
        /// <param name="cancellationToken"></param>
        public async Task UpdateConnectionParametersMuAsync(ushort minConnectionInterval, ushort maxConnectionInterval,
            ushort latency, ushort supervisionTimeout,
            CancellationToken cancellationToken)
        {
            // CE length runs from 1 up to the maximum for the current connection priority.
            ushort maxCeLength =  (ushort)_cpDevice.GetMaxCeLength(_isHighPriority);

            await UpdateConnectionParametersMuAsync(
                minConnectionInterval, maxConnectionInterval,
                latency, supervisionTimeout,
                (ushort)1,
                (ushort)maxCeLength,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Set the connection parameters that you want to use on the connection. Once the new parameters have taken
        /// effect the events ConnectionParametersUpdated and ConnectionParametersUpdateRequested will be fired.
        /// </summary>
        /// <param name="minConnectionInterval">in mu</param>
        /// <param name="maxConnectionInterval">in mu</param>
        /// <param name="latency">in number of slave events</param>
        /// <param name="supervisionTimeout">in mu</param>
        /// <param name="minCeLength">in mu</param>
        /// <param name="maxCeLength">in mu</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="ArgumentOutOfRangeException">Parameter is out of range</exception>
        /// <exception cref="BadHCICommandParameterException">Parameter in command is invalid</exception>
        /// <exception cref="ConnectException">Invalidate connection configuration</exception>
        /// <exception cref="ConnectionCollisionRejectException">Some command collision</exception>
        /// <exception cref="CPDException">LL status is unknown</exception>
        /// <exception cref="FeatureNotSupportedException">Feature is not supported</exception>
        /// <exception cref="HciException">Invalid connection handle</exception>
        /// <exception cref="HciTimeoutException">Command timeout, response not received</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="ResourceException">Other error</exception>
        /// <exception cref="UnsupportedParameterValueException">The value is unsupported</exception>
        public async Task UpdateConnectionParametersMuAsync(ushort minConnectionInterval, ushort maxConnectionInterval,
            ushort latency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength,
            CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger,
                    $"CPD UpdateConnectionParameters():\r\n\t" +
                    $"minConnectionInterval : {minConnectionInterval} mu ({ParameterUnitConverter.ConnIntervalUnitsToMs(minConnectionInterval)} ms)\r\n\t" +
                    $"maxConnectionInterval : {maxConnectionInterval} mu ({ParameterUnitConverter.ConnIntervalUnitsToMs(maxConnectionInterval)} ms)\r\n\t" +
                    $"latency               : {latency} event(s)\r\n\t" +
                    $"supervisionTimeout    : {supervisionTimeout} mu ({ParameterUnitConverter.ConnSupervisionTimeoutUnitsToMs(supervisionTimeout)} ms)\r\n\t" +
                    $"minCeLength           : {minCeLength} mu ({ParameterUnitConverter.CeLengthUnitsToMs(minCeLength)} ms)\r\n\t" +
                    $"maxCeLength           : {maxCeLength} mu ({ParameterUnitConverter.CeLengthUnitsToMs(maxCeLength)} ms)");
            }

            try
            {
                ParameterValidators.ValidateConnectionParameters(minConnectionInterval, maxConnectionInterval,
                    latency, supervisionTimeout, minCeLength, maxCeLength);

                await connection.GetHciController().LeConnectionUpdateAsync(minConnectionInterval,
                    maxConnectionInterval, latency, supervisionTimeout, minCeLength, maxCeLength, cancellationToken).ConfigureAwait(false);
            }
#pragma warning disable 612
            catch (HciDisconnectedException ex)
            {
                // A disconnect during the update is mapped and then swallowed, so the call
                // completes without error.
                ExceptionMapper.RemapNibelungExceptions(ex);
            }
#pragma warning restore 612
            catch (Exception ex)
            {
                throw new ConnectException(ConnectFailPhase.NotFailed, ex.Message, ex);
            }
        }
        #endregion

        #region Discovery

        /// <summary>
        /// Discover all primary services, characteristics and descriptors in remote device device database.
        /// After this operation you can use the Services property to no cost look up services, characteristics
        /// etc.
        /// </summary>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<ServiceCollection> DiscoverFullDatabaseAsync(CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            // Once a full discovery has completed, its cached collection is returned unchanged
            // until ForgetServices runs.
            if (_fullDiscoverDone)
                return _gattServices;

            try
            {
                IGattController gatt = connection.GetGattController();

                bool enableAllDescriptors = _securityManager.SecurityTestSettings.EnableAllDescriptors;

                List<IService> allServices = new List<IService>();

                var services = await gatt.DiscoverAllServicesAsync(cancellationToken).ConfigureAwait(false);
                allServices = allServices.Concat(services).ToList();

                // Included services are discovered per primary service and then added to the flat
                // list, so their characteristics are also discovered.
                foreach (IService curService in services)
                {
                    IService service = curService; // Access to modified closure

                    var includedServices = await gatt.DiscoverIncludedServicesAsync(service, false, cancellationToken).ConfigureAwait(false);
                    service.IncludedServices = new ServiceCollection(includedServices);

                    allServices = allServices.Concat(includedServices).ToList();
                }

                foreach (IService curService in allServices)
                {
                    IService service = curService; // Access to modified closure

                    IEnumerable<ICharacteristic> characteristics =
                        await gatt.DiscoverAllCharacteristicsAsync(service.StartHandle, service.ServiceEndHandle, cancellationToken).ConfigureAwait(false);

                    service.Characteristics = new CharacteristicsCollection(characteristics);

                    foreach (var charx in characteristics)
                    {
                        ICharacteristic characteristic = charx; // Access to modified closure
                        (characteristic as ICharacteristicEx).SetService(service);

                        // Descriptors are discovered only when the characteristic declares a
                        // handle range for them.
                        if (characteristic.AnyDescriptors)
                        {
                            IEnumerable<IDescriptor> descriptors = await gatt.DiscoverAllDescriptorsAsync(
                                characteristic.DescriptorStartHandle.Value, characteristic.DescriptorEndHandle.Value, cancellationToken).ConfigureAwait(false);

                            characteristic.Descriptors = new DescriptorCollection(descriptors);
                        }
                    }
                }

                _gattServices = new ServiceCollection(allServices);

                _fullDiscoverDone = true;

                return _gattServices;
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Discover a specific service 
        /// </summary>
        /// <param name="uuid">Service looked for</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<IService> DiscoverServiceAsync(Uuid uuid, CancellationToken cancellationToken)
        {
            if (uuid == null)
                throw new ArgumentNullException(nameof(uuid));

            IConnection connection = EnsureConnected();

            // Services already cached are returned without traffic, and a UUID searched earlier
            // without result is not searched again until ForgetServices runs.
            IService service = _gattServices?[uuid];
            if (service != null)
                return service;

            if (_specificServiceDiscovered.Contains(uuid))
                return null;

            return await DiscoverServiceWorkerAsync(uuid, connection, true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Discover a specific service 
        /// </summary>
        /// <param name="uuid">Service looked for</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<IService> DiscoverServiceAsync(string uuid, CancellationToken cancellationToken)
        {
            if (uuid == null)
                throw new ArgumentNullException(nameof(uuid));

            return await DiscoverServiceAsync(Uuid.Create(uuid), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Discover primary services in the remote device database 
        /// </summary>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<ServiceCollection> DiscoverPrimaryServicesAsync(CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (_fullDiscoverDone)
                return _gattServices;

            try
            {
                bool enableAllDescriptors = _securityManager.SecurityTestSettings.EnableAllDescriptors;

                IEnumerable<IService> services = await connection.GetGattController().DiscoverAllServicesAsync(cancellationToken).ConfigureAwait(false);

                _gattServices = new ServiceCollection(services);

                return _gattServices;
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Discover primary services using UUIDs
        /// </summary>
        /// <param name="uuids"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<ServiceCollection> DiscoverServicesAsync(IEnumerable<Uuid> uuids, CancellationToken cancellationToken)
        {
            if (uuids == null)
                throw new ArgumentNullException(nameof(uuids));

            IConnection connection = EnsureConnected();

            // Done sequentially to guarantee that the gatt server gets the event in the same order
            // that the client issued the search request
            foreach (Uuid uuid in uuids)
                await DiscoverServiceWorkerAsync(uuid, connection, false, cancellationToken).ConfigureAwait(false);

            // An empty collection is returned instead of null when nothing was discovered.
            if (_gattServices == null)
                _gattServices = new ServiceCollection(Enumerable.Empty<IService>());

            return _gattServices;
        }

        /// <summary>
        /// Discover primary services using Uuids
        /// </summary>
        /// <param name="uuids">The services</param>
        /// <exception cref="ArgumentNullException">uuids is null</exception>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<ServiceCollection> DiscoverServicesAsync(CancellationToken cancellationToken, params Uuid[] uuids)
        {
            return await DiscoverServicesAsync(uuids, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Discover primary services using UUIDs
        /// </summary>
        /// <param name="uuids"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<ServiceCollection> DiscoverServicesAsync(IEnumerable<string> uuids, CancellationToken cancellationToken)
        {
            if (uuids == null)
                throw new ArgumentNullException(nameof(uuids));

            IConnection connection = EnsureConnected();

            // Done sequentially to guarantee that the gatt server gets the event in the same order
            // that the client issued the search request
            foreach (string uuid in uuids)
                await DiscoverServiceWorkerAsync(Uuid.Create(uuid), connection, false, cancellationToken).ConfigureAwait(false);

            return _gattServices;
        }

        /// <summary>
        /// Find all included service sub-services of the primary service
        /// </summary>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<ServiceCollection> FindAllIncludedServicesAsync(CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                bool enableAllDescriptors = _securityManager.SecurityTestSettings.EnableAllDescriptors;

                IEnumerable<IService> services = await connection.GetGattController().FindAllIncludedServicesAsync(cancellationToken).ConfigureAwait(false);

                return new ServiceCollection(services);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Discover all characteristics for a service
        /// </summary>
        /// <param name="service">Service to discover characteristics for</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<CharacteristicsCollection> DiscoverAllCharacteristicsAsync(IService service, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                bool enableAllDescriptors = _securityManager.SecurityTestSettings.EnableAllDescriptors;

                IEnumerable<ICharacteristic> characteristics =
                    await connection.GetGattController().DiscoverAllCharacteristicsAsync(service.StartHandle, service.ServiceEndHandle, cancellationToken).ConfigureAwait(false);

                foreach (var characteristic in characteristics)
                    ((ICharacteristicEx) characteristic).SetService(service);

                service.Characteristics = new CharacteristicsCollection(characteristics);

                return service.Characteristics;
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Discover all characteristics for a service with a given uuid
        /// </summary>
        /// <param name="service">Service to discover characteristics for</param>
        /// <param name="uuid">Only added charactersticts if they are included in the uuid collection</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<CharacteristicsCollection> DiscoverCharacteristicsUuidAsync(IService service, Uuid uuid, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                bool enableAllDescriptors = _securityManager.SecurityTestSettings.EnableAllDescriptors;

                IEnumerable<ICharacteristic> characteristics =
                    await connection.GetGattController().DiscoverCharacteristicsUuidAsync(service.StartHandle, service.ServiceEndHandle, uuid, cancellationToken).ConfigureAwait(false);

                foreach (var characteristic in characteristics)
                    ((ICharacteristicEx) characteristic).SetService(service);

                // New characteristics are merged with those already known for the service, and
                // only the new ones are returned.
                service.Characteristics = new CharacteristicsCollection(service.Characteristics.Union(characteristics));

                return new CharacteristicsCollection(characteristics);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Discover all Descriptors for a given characteristic
        /// </summary>
        /// <param name="characteristic">Characteristic to discover descriptors for</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<DescriptorCollection> DiscoverAllDescriptorsAsync(ICharacteristic characteristic, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                bool enableAllDescriptors = _securityManager.SecurityTestSettings.EnableAllDescriptors;

                // Without a known range the search covers the whole handle space, 0x0001 to
                // 0xFFFF.
                AttributeHandle startHandle = characteristic.DescriptorStartHandle ?? new AttributeHandle(0x0001);
                AttributeHandle endHandle = characteristic.DescriptorEndHandle ?? new AttributeHandle(0xFFFF);

                IEnumerable<IDescriptor> descriptors = await connection.GetGattController().DiscoverAllDescriptorsAsync(
                    startHandle, endHandle, cancellationToken).ConfigureAwait(false);

                foreach (var desc in descriptors)
                    ((IDescriptorEx) desc).SetCharacteristic(characteristic);

                characteristic.Descriptors = new DescriptorCollection(descriptors);

                return new DescriptorCollection(descriptors);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }
        #endregion

        #region Using attribute handles

        /// <summary>
        /// Get the value for a given characteristic. Does a read request if the characteristic has
        /// never been read.
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Characteristic cannot be read</exception>
        public async Task<GattValue> ReadCharacteristicValueAsync(ICharacteristic characteristic,
            CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!characteristic.CanRead)
                throw new InvalidOperationException("Characteristic cannot be read");

            try
            {
                var att = connection.GetAttController();

                var value = await connection.GetGattController().ReadCharacteristicsValueAsync(
                    characteristic.ValueHandle, cancellationToken).ConfigureAwait((false));

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                // A first read that returns exactly MtuSize - 1 bytes filled the whole response,
                // since an ATT read response carries a one-byte opcode, so the value may continue.
                // With MTU 23, a 22-byte read triggers the long read from offset 22 and the two
                // parts are joined.
                if (value.Length == att.MtuSize - 1)
                {
                    Logger.Debug($"ReadCharacteristicValueAsync({characteristic}) - Long value detected");

                    byte[] bytes = await connection.GetGattController().ReadCharacteristicsLongValueAsync(
                        characteristic.ValueHandle, value.Length, cancellationToken).ConfigureAwait(false);

                    value = PackingHelpers.Combine(value, bytes);
                }

                return new GattValue(value);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Read value and characteristic declaration from remote device.
        /// <see cref="HandleDataList"/> for more details
        /// </summary>
        /// <param name="startHandle">Start handle in remote device database</param>
        /// <param name="endHandle">End handle</param>
        /// <param name="uuid">UUID of characteristic to search for</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="TargetInvalidHandleException">Device reports invalid handle</exception>
        public async Task<HandleDataList> ReadCharacteristicValueByUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid uuid, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                return await connection.GetGattController().ReadCharacteristicsValueByUuidAsync(startHandle, endHandle, uuid, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Send one "Read multiple" request to the device and combine the values in one byte array.
        /// The individual values must have known lengths otherwise an exception will be thrown.
        /// Use when all values are less than <see cref="AttController.MtuSize"/>-3
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="characteristics"></param>
        public async Task<byte[]> ReadMultipleCharacteristicValuesAsync(CancellationToken cancellationToken = default(CancellationToken), params ICharacteristic[] characteristics)
        {
            IConnection connection = EnsureConnected();

            if (!(characteristics.All(
                c => c.CanRead)))
            {
                throw new InvalidOperationException("Characteristic cannot be read");
            }

            try
            {
                return await connection.GetGattController().ReadMultipleCharacteristicValuesAsync(cancellationToken, characteristics.Select(c => c.ValueHandle).ToArray()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Send one "Read multiple variable" request to the device and get a list of handle-value pairs.
        /// </summary>
        /// <param name="characteristics"></param>
        /// <param name="cancellationToken"></param>
        public async Task<ReadMultipleVariableResponse> ReadMultipleVariableCharacteristicValuesAsync(IEnumerable<ICharacteristic> characteristics, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!(characteristics.All(
                c => c.CanRead)))
            {
                throw new InvalidOperationException("Characteristic cannot be read");
            }

            try
            {
                return await connection.GetGattController().ReadMultipleVariableCharacteristicValuesAsync(
                    characteristics.Select(c => c.ValueHandle).ToArray(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Get the value for a given descriptor. Does a read request if the descriptor has
        /// never been read.
        /// </summary>
        /// <param name="descriptor">The descriptor</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Characteristic cannot be read</exception>
        public async Task<GattValue> ReadDescriptorValueAsync(IDescriptor descriptor, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                var att = connection.GetAttController();


                var value = await connection.GetGattController().ReadDescriptorValueAsync(
                    descriptor.Handle, cancellationToken).ConfigureAwait(false);

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                // Same long-value rule as for characteristics: a reply of MtuSize - 1 bytes means
                // the descriptor may hold more, so the rest is read from offset value.Length and
                // appended.
                if (value.Length == att.MtuSize - 1)
                {
                    Logger.Debug($"ReadDescriptorValueAsync({descriptor}) - Long value detected");

                    byte[] bytes = await connection.GetGattController().ReadDescriptorLongValueAsync(
                        descriptor.Handle, value.Length, cancellationToken).ConfigureAwait(false);

                    value = PackingHelpers.Combine(value, bytes);
                }

                return new GattValue(value);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Write a characteristic value and don't wait for response
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="value">Value to write</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Characteristic cannot be written to</exception>
        public async Task WriteValueWithoutResponseAsync(ICharacteristic characteristic, byte[] value, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!characteristic.CanWriteWithoutResponse)
                throw new InvalidOperationException("Cannot write without response to this characteristic");

            try
            {
                var att = connection.GetAttController();
                var gatt = new GattProtocol(att, new GattEntityFactory());

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                await gatt.WriteCharacteristicValueNoResponseAsync(characteristic.ValueHandle, value, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Write a descriptor value and don't wait for response
        /// </summary>
        /// <param name="descriptor">Descriptor to write</param>
        /// <param name="value">Value to write</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        public async Task WriteValueWithoutResponseAsync(IDescriptor descriptor, byte[] value, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                var att = connection.GetAttController();
                var gatt = new GattProtocol(att, new GattEntityFactory());

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                await gatt.WriteDescriptorValueNoResponseAsync(descriptor.Handle, value, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Write a value to a characteristic. Will automatically using Long Value request to complement a full
        /// value write
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="value">The new value</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Characteristics can not be written</exception>
        public async Task WriteValueAsync(ICharacteristic characteristic, byte[] value, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!characteristic.CanWrite)
                throw new InvalidOperationException("Characteristic does not support writing");

            try
            {
                var att = connection.GetAttController();
                var gatt = new GattProtocol(att, new GattEntityFactory());

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                // Values longer than MtuSize - 3 (opcode and handle) go through the long (prepared)
                // write; shorter ones use a single write request. With MTU 23, a 21-byte value
                // takes the long path and a 20-byte value does not.
                if (value.Length > att.MtuSize - 3)
                {
                    Logger.Debug($"WriteValueAsync({characteristic}) - Long value detected");
                    await gatt.WriteCharacteristicLongValueAsync(characteristic.ValueHandle, value, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    await gatt.WriteCharacteristicValueAsync(characteristic.ValueHandle, value, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Prepare a long write to a characteristic. Use multiple calls to send the long value in pieces.
        /// </summary>
        /// <param name="characteristic">The characteristic to read</param>
        /// <param name="offset">The offset in the characteristic</param>
        /// <param name="value">The value to write</param>
        /// <param name="cancellationToken"></param>
        public async Task WriteLongValueAsync(ICharacteristic characteristic, ushort offset, byte[] value, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!characteristic.CanWrite)
                throw new InvalidOperationException("Characteristic does not support writing");

            try
            {
                var att = connection.GetAttController();
                var gatt = new GattProtocol(att, new GattEntityFactory());

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                await gatt.WriteLongValueAsync(characteristic.ValueHandle, offset, value, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Do a long write request
        /// </summary>
        /// <param name="descriptor">The descriptor to write</param>
        /// <param name="offset">The offset in the descriptor</param>
        /// <param name="value">The value to write</param>
        /// <param name="cancellationToken"></param>
        public async Task WriteLongValueAsync(IDescriptor descriptor, ushort offset, byte[] value,
            CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                var att = connection.GetAttController();
                var gatt = new GattProtocol(att, new GattEntityFactory());

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                await gatt.WriteLongValueAsync(descriptor.Handle, offset, value, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Write a value associated with a descriptor. Will automatically using Long Value request to complement a full
        /// value write
        /// </summary>
        /// <param name="descriptor">The characteristic</param>
        /// <param name="value">The new value</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Descriptor can not be written</exception>
        public async Task WriteValueAsync(IDescriptor descriptor, byte[] value, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                var att = connection.GetAttController();
                var gatt = new GattProtocol(att, new GattEntityFactory());

                Logger.Info($"Len {value.Length} MTU {att.MtuSize}");

                // As for the characteristic write, values longer than MtuSize - 3 (opcode and
                // handle) go through the long write.
                if (value.Length > att.MtuSize - 3)
                {
                    Logger.Debug($"WriteValueAsync({descriptor}) - Long value detected");
                    await gatt.WriteDescriptorLongValueAsync(descriptor.Handle, value, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    await gatt.WriteDescriptorValueAsync(descriptor.Handle, value, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Execute a reliable write. Use multiple calls to send the long value in pieces.
        /// </summary>
        /// <param name="characteristic">The characteristic to read</param>
        /// <param name="offset">The offset in the characteristic</param>
        /// <param name="value">The value to write</param>
        /// <param name="cancellationToken"></param>
        public async Task WriteValueReliableAsync(ICharacteristic characteristic, ushort offset, byte[] value,
            CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!characteristic.CanWrite)
                throw new InvalidOperationException("Characteristic does not support writing");

            try
            {
                var att = connection.GetAttController();
                var gatt = new GattProtocol(att, new GattEntityFactory());

                await gatt.WriteReliableCharacteristicValueAsync(characteristic.ValueHandle, offset, value, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Enable notification on a given characteristic
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Characteristic does not support notifications</exception>
        public async Task EnableNotificationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!characteristic.CanNotify)
                throw new InvalidOperationException("Characteristic does not support notifications");

            try
            {
                IAttController att = connection.GetAttController();

                IDescriptor cccdDescriptor = characteristic.CccdHelper.GetCccdDescriptor();

                await att.WriteRequestAsync(cccdDescriptor.Handle, CccdHelper.Notify, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Disable notifications on a given characteristic
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        public async Task DisableNotificationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                IAttController att = connection.GetAttController();

                IDescriptor cccdDescriptor = characteristic.CccdHelper.GetCccdDescriptor();

                await att.WriteRequestAsync(cccdDescriptor.Handle, CccdHelper.None, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        private async Task Att_OnNotificationAsync(object sender, ServerInitiatedEventArgs e,
            CancellationToken cancellationToken)
        {
            var handler = OnNotification;

            // Notifications arrive before any discovery are dropped, because the characteristic
            // cannot be looked up without discovered services.
            if (handler == null || _gattServices == null)
                return;

            ICharacteristic characteristic = null;

            // The service whose handle range contains the attribute handle owns the
            // characteristic; the match uses the value handle only.
            IService service = _gattServices.FirstOrDefault(s => e.AttributeHandle >= s.StartHandle && e.AttributeHandle <= s.ServiceEndHandle);

            if (service != null)
                characteristic = service.Characteristics.FirstOrDefault(c => c.ValueHandle == e.AttributeHandle);

            if (characteristic == null)
            {
                Logger.Error("Att_OnNotification: Characteristic not found. Perform Gatt Characteristic Discovery before subscribing to notifications");
                return;
            }

            characteristic.SetValue(e.Value);

            await handler(this, new NotificationEventArgs(characteristic, characteristic.GetValue()), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Enable indications on a given characteristic
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        /// <exception cref="InvalidOperationException">Characteristic does not support indications</exception>
        public async Task EnableIndicationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            if (!characteristic.CanIndicate)
                throw new InvalidOperationException("Characteristic does not support indications");

            try
            {
                IAttController att = connection.GetAttController();

                IDescriptor cccdDescriptor = characteristic.CccdHelper.GetCccdDescriptor();

                await att.WriteRequestAsync(cccdDescriptor.Handle, CccdHelper.Indicate, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        /// <summary>
        /// Disable notifications on a given characteristic
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        public async Task DisableIndicationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken)
        {
            IConnection connection = EnsureConnected();

            try
            {
                IAttController att = connection.GetAttController();

                IDescriptor cccdDescriptor = characteristic.CccdHelper.GetCccdDescriptor();

                await att.WriteRequestAsync(cccdDescriptor.Handle, CccdHelper.None, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        private async Task Att_OnIndicationAsync(object sender, ServerInitiatedEventArgs e,
            CancellationToken cancellationToken)
        {
            var handler = OnIndication;
            // With no handler or no discovered services the indication is still acknowledged; the
            // peer waits for the confirmation before it sends the next indication.
            if (handler == null || _gattServices == null)
            {
                Logger.Debug("Att_OnIndicationAsync: Discard an indication");

                await e.SignalIndicationAckAsync(cancellationToken).ConfigureAwait(false);

                return;
            }

            ICharacteristic characteristic = null;

            IService service = _gattServices.FirstOrDefault(s => e.AttributeHandle >= s.StartHandle && e.AttributeHandle <= s.ServiceEndHandle);

            if (service != null)
                characteristic = service.Characteristics.FirstOrDefault(c => c.ValueHandle == e.AttributeHandle);

            // A characteristic that cannot be found is still acknowledged, so the peer can send
            // the next indication.
            if (characteristic == null)
            {
                Logger.Error("Att_OnIndication: Characteristic not found. Perform Gatt Characteristic Discovery before subscribing to indications");
                await e.SignalIndicationAckAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            characteristic.SetValue(e.Value);

            // The acknowledgement is passed to the handler, which must send it.
            await handler(this, new IndicationEventArgs(characteristic, characteristic.GetValue(), e.SignalIndicationAckAsync), cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region Misc Device Tasks

        /// <summary>
        /// Clears all saved discovered GATT services and characteristics for a device
        /// Must be done per device after a device identity address has been removed from host
        /// NoahLINK Wireless device discovery cache (RemoveBondingInformation)
        /// </summary>
        public void ForgetServices()
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"CPD ForgetServices()");
            _gattServices = null;
            _specificServiceDiscovered.Clear();
            _fullDiscoverDone = false;

            if (IsConnected)
                EnsureConnected().GetGattController().ForgetAllServices();
        }

        /// <summary>
        /// Restore GATT services and characteristics found here.
        /// ForgetServices must be called first if a new composition of
        /// services and characteristitics has been restored.
        /// </summary>
        public void RestoreServices(ServiceCollection cachedServices)
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"CPD RestoreServices()");
            _gattServices = cachedServices;
        }

        #endregion

        #region Network

        /// <summary>
        /// Negotiate MTU with remote device.
        /// </summary>
        /// <param name="mtuSize">23 >= mtuSize <= 512 bytes.</param>
        /// <exception cref="HciTimeoutException">Timeout waiting for operation to complete</exception>
        /// <exception cref="NotConnectedException">Not connected</exception>
        public async Task<int> NegotiateMTUAsync(ushort mtuSize = 512, CancellationToken cancellationToken = default(CancellationToken))
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"CPD NegotiateMTU()");

            IConnection connection = EnsureConnected();

            try
            {
                int mtuNegotiated = await connection.GetAttController().NegotiateMTUSizeAsync(mtuSize, cancellationToken).ConfigureAwait(false);

                // Recorded only on success; a general failure returns the 23-byte minimum without
                // setting the flag.
                _mtuSizeNegotiated = true;

                Logger.Debug($"ATT-MTU Size negotiated to : {mtuNegotiated}");

                return mtuNegotiated;
            }
            catch (AttCommandCanceledException ex)
            {
                Logger.Warn(ex, $"Negotiate ATT-MTU size ATT TIMEOUT for Connection Handle: {connection.ConnectionHandle}, Error: {ex.Message}");

                // An ATT timeout leaves the ATT bearer unusable, so the link is dropped before the
                // error is reported.
                await DisconnectOnUsersBehalfAsync(cancellationToken).ConfigureAwait(false);

                throw new CPDException("NegotiateMTU() ATT timeout", ex);
            }
            catch (AttTimeoutException ex)
            {
                Logger.Warn(ex, $"ATT wait timeout exception for Connection Handle: {connection.ConnectionHandle}, Error: {ex.Message}");

                await DisconnectOnUsersBehalfAsync(cancellationToken).ConfigureAwait(false);

                throw new CPDException("NegotiateMTU() ATT timeout", ex);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Negotiate ATT-MTU size failed for Connection Handle: {connection.ConnectionHandle}, Error: {ex.Message}");

                return AttConsts.MinMTUSize;
            }
        }

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        async Task<int> IBleDeviceEx.ExchangeMtuRequestAsync(ushort requestedMtuSize, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"CPD ExchangeMtuRequest(requestedMtuSize: {requestedMtuSize})");

            IConnection connection = EnsureConnected();

            try
            {
                ExchangeMTUResponse mtuResponse = await connection.GetAttController().ExchangeMtuRequestAsync(requestedMtuSize, cancellationToken).ConfigureAwait(false);

                Logger.Debug("ATT-MTU Size negotiated to : {0}", mtuResponse);

                return mtuResponse.ServerMTU;
            }
            catch (AttCommandCanceledException ex)
            {
                Logger.Warn(ex, $"Exchange ATT-MTU size ATT TIMEOUT for Connection Handle: {connection.ConnectionHandle}, Error: {ex.Message}");

                await DisconnectOnUsersBehalfAsync(cancellationToken).ConfigureAwait(false);

                throw new CPDException("NegotiateMTU() ATT timeout", ex);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Exchange ATT-MTU size failed for Connection Handle: {connection.ConnectionHandle}, Error: {ex.Message}");

                return AttConsts.MinMTUSize;
            }
        }
        
        /// <summary>
        /// Query the size of the queue used for outgoing write operations
        /// </summary>
        /// <returns></returns>
        public int GetQueueSize()
        {
            return _cpDevice.GetAttSendQueueSize(EnsureConnected().ConnectionHandle);
        }

        /// <summary>
        /// Wait until outgoing write operations have been completed, i.e. the send queue is flushed
        /// and all the messages have been written.
        /// This method blocks until either all messages have been written or the timeout expires. It also returns false whenever a 
        /// disconnect event occurs.
        /// The method polls the queue size with increasingly larger time between polls, such that if pending operations have been cleared 
        /// very quickly, you get a swift response; and if pending operations takes a while to get written, you don't waste too many loop 
        /// iterations doing that.
        /// </summary>
        public void WaitPendingWriteOperations()
        {
            WaitPendingWriteOperations(Timeout.Infinite, CancellationToken.None);
        }

        /// <summary>
        /// Wait until outgoing write operations have been completed, i.e. the send queue is flushed and all the messages have been written.
        /// This method blocks until either all messages have been written or the timeout expires. It also returns false whenever a 
        /// disconnect event occurs.
        /// The method polls the queue size with increasingly larger time between polls, such that if pending operations have been cleared 
        /// very quickly, you get a swift response; and if pending operations takes a while to get written, you don't waste too many loop 
        /// iterations doing that.
        /// </summary>
        public void WaitPendingWriteOperations(CancellationToken cancellationToken)
        {
            WaitPendingWriteOperations(Timeout.Infinite, cancellationToken);
        }

        /// <summary>
        /// Wait until outgoing write operations have been completed, i.e. the send queue is flushed and all the messages have been written.
        /// This method blocks until either all messages have been written or the timeout expires. It also returns false whenever a 
        /// disconnect event occurs.
        /// The function will return True immediately if the queue is empty.
        /// The method polls the queue size with increasingly larger time between polls, such that if pending operations have been cleared 
        /// very quickly, you get a swift response; and if pending operations takes a while to get written, you don't waste too many loop 
        /// iterations doing that.
        /// </summary>
        /// <param name="timeout">For how long to wait for</param>
        /// <returns>
        /// True, if the outgoing message queue is flushed and the operations have been written
        /// False if not all operations were written while the millisecondsTimeout expired.
        /// </returns>
        public bool WaitPendingWriteOperations(TimeSpan timeout)
        {
            return WaitPendingWriteOperations(TimeoutToMilliseconds(timeout), CancellationToken.None);
        }

        /// <summary>
        /// Wait until outgoing write operations have been completed, i.e. the send queue is flushed and all the
        /// messages have been written.
        /// This method blocks until either all messages have been written or the timeout expires. It also returns false whenever a
        /// disconnect event occurs.
        /// The function will return True immediately if the queue is empty.
        /// The method polls the queue size with increasingly larger time between polls, such that if pending
        /// operations have been cleared very quickly, you get a swift response; and if pending operations takes a while
        /// to get written, you don't waste too many loop iterations doing that.
        /// </summary>
        /// <param name="timeout">For how long to wait for</param>
        /// <param name="cancellationToken">Cancel the wait</param>
        /// <returns>
        /// True, if the outgoing message queue is flushed and the operations have been written
        /// False if not all operations were written while the millisecondsTimeout expired.
        /// </returns>
        public bool WaitPendingWriteOperations(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return WaitPendingWriteOperations(TimeoutToMilliseconds(timeout), cancellationToken);
        }

        private static int TimeoutToMilliseconds(TimeSpan timeout)
        {
            if (timeout == Timeout.InfiniteTimeSpan)
                return Timeout.Infinite;

            // Negative spans become 0 and spans beyond int.MaxValue ms are clamped, so the cast
            // cannot overflow.
            return (int)Math.Min(int.MaxValue, Math.Max(0, timeout.TotalMilliseconds));
        }

        /// <summary>
        /// Wait until outgoing write operations have been completed, i.e. the send queue is flushed
        /// and all the messages have been written.
        /// This method blocks until either all messages have been written or the timeout expires. It also returns false whenever a
        /// disconnect event occurs.
        /// The function will return True immediately if the queue is empty.
        /// The method polls the queue size with increasingly larger time between polls, such that if pending
        /// operations have been cleared very quickly, you get a swift response; and if pending operations takes a while
        /// to get written, you don't waste too many loop iterations doing that.
        /// </summary>
        /// <param name="millisecondsTimeout">
        /// How many milliseconds to wait for (Infinite for no timeout, 0 for just checking the queue size and return false if the queue is not empty)
        /// </param>
        /// <returns>
        /// True, if the outgoing message queue is flushed and the operations have been written
        /// False if not all operations were written while the millisecondsTimeout expired.
        /// </returns>
        public bool WaitPendingWriteOperations(int millisecondsTimeout)
        {
            return WaitPendingWriteOperations(millisecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Wait until outgoing write operations have been completed, i.e. the send queue is flushed
        /// and all the messages have been written.
        /// This method blocks until either all messages have been written or the timeout expires. It also returns false whenever a
        /// disconnect event occurs.
        /// The function will return True immediately if the queue is empty.
        /// The method polls the queue size with increasingly larger time between polls, such that if pending operations
        /// have been cleared very quickly, you get a swift response; and if pending operations takes a while to get
        /// written, you don't waste too many loop iterations doing that.
        /// </summary>
        /// <param name="millisecondsTimeout">
        /// How many milliseconds to wait for (Infinite for no timeout, 0 for just checking the
        /// queue size and return false if the queue is not empty)
        /// </param>
        /// <param name="cancellationToken">Cancel the wait</param>
        /// <returns>
        /// True, if the outgoing message queue is flushed and the operations have been written False if not all
        /// operations were written while the millisecondsTimeout expired.
        /// </returns>
        public bool WaitPendingWriteOperations(int millisecondsTimeout, CancellationToken cancellationToken)
        {
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, 
                    $"CPD WaitPendingWriteOperations({(millisecondsTimeout == -1 ? "<indefinitely>" : millisecondsTimeout + "ms")})");
            }

            // -1 means wait without limit; any lower value is rejected.
            if (millisecondsTimeout < -1)
            {
                const string message = "Must be larger than -2";

                throw new ArgumentOutOfRangeException(nameof(millisecondsTimeout), message);
            }

            var safetyTimer = Stopwatch.StartNew();
            var queueSize = GetQueueSize();
            // Polls until the send queue is empty. Each wait is the smaller of 500 ms, 10 ms per
            // queued item and the time left: 3 items wait up to 30 ms, 80 items up to 500 ms.
            while (queueSize > 0)
            {
                // With an infinite timeout, timeLeft is int.MaxValue, so only the queue size
                // limits each wait.
                int timeLeft = (int)(millisecondsTimeout == -1
                    ? int.MaxValue
                    : millisecondsTimeout - safetyTimer.ElapsedMilliseconds);

                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace($"WaitPendingWriteOperations loop: Queue Size = {queueSize}, time left: {(millisecondsTimeout == -1 ? "<indefinitely>" : timeLeft + "ms")}");
                }

                if (timeLeft <= 0)
                {
                    Logger.Debug("WaitPendingWriteOperations: Timeout reached");

                    // The queue was not clear, but the timeout did kick in
                    return false;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Debug("WaitPendingWriteOperations: Cancellation requested");

                    throw new OperationCanceledException();
                }

                //The average waiting time is proportional to the queue size, clipped by the maximum or the timeout. 
                int spinCount = Math.Min(Math.Min(500, queueSize * 10), timeLeft);

                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace($"WaitPendingWriteOperations: Sleeping for {spinCount}ms");
                }

                SpinWait.SpinUntil(() =>
                 {
                     queueSize = GetQueueSize();
                     return queueSize == 0;
                 }, spinCount);
            }

            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("WaitPendingWriteOperations: Queue is empty");
            }

            // The queue got cleared
            return true;
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Clear all public handlers
        /// </summary>
        public void ClearAllPublicHandlers()
        {
            ApiLoggingHelpers.LogApiCall(Logger,	$"CPD ClearAllPublicHandlers('{Address}')");

            ClearAllPublicHandlersInternal();
        }

        #endregion

        #region Internal


        /// <summary>
        /// Perform bonding on Connect phase (skipBondingAfterConnect == false)
        /// </summary>
        /// <param name="skipBondingAfterConnect">
        /// Don't bond with device if it is known (default = false).
        /// Setting this to true will remove any existing bonding information for this device.
        /// </param>
        /// <param name="cancellationToken"></param>
        public async Task DoConnectBondingAsync(bool skipBondingAfterConnect, CancellationToken cancellationToken)
        {
            // With skipBondingAfterConnect set, a known device's identity is cleared so that
            // pairing happens again later.
            if (this.SecurityManager.IsKnown)
            {
                if (skipBondingAfterConnect)
                {
                    Logger.Debug("DoConnectBonding(): Device is known but skipBondingAfterConnect is set. Clearing bond information!");

                    _securityManager.ClearIdentity();
                }
                else
                {
                    Logger.Debug("DoConnectBonding: Device is known. Trying to bond");

                    await _securityManager.RestoreBondAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                Logger.Debug("DoConnectBonding: Unknown device. No bonding done");
            }
        }

        private void ClearAllPublicHandlersInternal()
        {
            OnDisconnect = null;
            OnPacketLengthUpdate = null;
            OnConnectionParametersUpdated = null;
            OnConnectionParametersUpdateRequested = null;
            OnCoCConnectionRequest = null;
            OnMtuSizeChanged = null;
            OnNotification = null;
            OnIndication = null;

            _securityManager.ClearAllPublicHandlers();
        }

        private async Task<IService> DiscoverServiceWorkerAsync(Uuid uuid, IConnection connection, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
        {
            try
            {
                bool enableAllDescriptors = _securityManager.SecurityTestSettings.EnableAllDescriptors;

                IEnumerable<IService> services = await connection.GetGattController().DiscoverSpecificServiceAsync(uuid, exitOnFirstDiscovery, cancellationToken).ConfigureAwait(false);

                // Services from a specific search are merged into the existing cache instead of
                // replacing it.
                if (_gattServices != null)
                    services = _gattServices.Union(services);

                _gattServices = new ServiceCollection(services);

                _specificServiceDiscovered.Add(uuid);

                return _gattServices[uuid];
            }
            catch (Exception ex)
            {
                ExceptionMapper.RemapNibelungExceptions(ex);

                ExceptionDispatchInfo.Capture(ex).Throw();

                throw;
            }
        }

        private void ValidateCanConnect(ushort minConnectionInterval, ushort maxConnectionInterval, bool highPriority)
        {
            // The connection policy limits both the number of connections per priority and the
            // intervals allowed.
            if (!_cpDevice.CanCreateConnection(highPriority))
                throw new ConnectException(ConnectFailPhase.ConnectPhase, "Cannot create more connections of given type under current connection policy ({0}-priority)", highPriority ? "high" : "low");

            if (!_cpDevice.CanUseConnectionInterval(highPriority, minConnectionInterval, maxConnectionInterval))
                throw new ArgumentException($"Connection interval is not compatible with connection policy", nameof(minConnectionInterval));
        }

        // This is just a best-effort thing, so no exceptions since we're already handling some
        private async Task DisconnectOnUsersBehalfAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("Trying to disconnecting device on users behalf");

            try
            {
                await DisconnectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public async Task FireOnLeDataLengthChangeEventAsync(LeDataLengthChangeEventArgs e, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync<PacketLengthUpdateEventArgs>(this, nameof(OnPacketLengthUpdate), OnPacketLengthUpdate,
                () => new PacketLengthUpdateEventArgs(e.MaxRxOctets, e.MaxTxOctets), InvokeMethodAsync.Task, cancellationToken).ConfigureAwait(false);
        }

        private async Task FireOnDisconnectEventEventAsync(object sender, OnDisconnectEventArgs e, CancellationToken cancellationToken)
        {
            await FireOnDisconnectEventEventAsync(e.Reason, e.ReasonText, cancellationToken).ConfigureAwait(false);
        }

        private async Task FireOnDisconnectEventEventAsync(HciErrorCode errorCode, string reasonText, CancellationToken cancellationToken)
        {
            // Disconnect will fire whenever we either disconnect or the link is dropped
            // In the case of che CoC channel, we disconnect the channel when the device disconnect

            await CloseDownConnectionAsync(errorCode == HciErrorCode.ConnectionTerminatedByLocalHost, cancellationToken).ConfigureAwait(false);

            await EventHelpers.InvokeUserEventAsync<DisconnectEventArgs>(this, nameof(OnDisconnect), OnDisconnect,
                () => new DisconnectEventArgs((byte)errorCode, reasonText, Address), InvokeMethodAsync.Task, cancellationToken).ConfigureAwait(false);

            OnDisconnect = null;
        }

        private async Task FireOnConnectionParametersUpdatedEventAsync(object sender, Communication.Base.HCI.ConnectionUpdatedEventArgs e, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync<ConnectionUpdatedEventArgs>(this, nameof(OnConnectionParametersUpdated), OnConnectionParametersUpdated,
                () => new ConnectionUpdatedEventArgs(e), InvokeMethodAsync.Task, cancellationToken).ConfigureAwait(false);
        }

        private async Task<bool> FireOnConnectionParametersUpdateRequestedEventAsync(
            ConnectionUpdateParametersEventArgs updateParms, CancellationToken cancellationToken)
        {
            return await EventHelpers.InvokeUserEventAsync<ConnectionUpdateParametersEventArgs>(this,
                nameof(OnConnectionParametersUpdateRequested), OnConnectionParametersUpdateRequested,
                () => updateParms, InvokeMethodAsync.Task, cancellationToken).ConfigureAwait(false);
        }

        private async Task FireOnMtuSizeChangeEventAsync(object sender, Communication.Base.ATT.MtuSizeChangedEventArgs e, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync<MtuSizeChangedEventArgs>(this, nameof(OnMtuSizeChanged), OnMtuSizeChanged,
                () => new MtuSizeChangedEventArgs(e), InvokeMethodAsync.Task, cancellationToken).ConfigureAwait(false);
        }

        private async Task OnL2CapConnectionUpdateHandlerAsync(object sender, OnL2CapSignallingEventArgs e, CancellationToken cancellationToken)
        {
            if (!ValidateConnectionUpdateRequest(e))
            {
                Logger.Warn("L2CAP Signalling Connection Update Request. Failed public validation. Rejecting Update Request!");

                e.Cancel = true;
                return;
            }

            ConnectionUpdateParametersEventArgs updateParms;

            try
            {
                updateParms = Mappers.ConstructCpdUpdateParms(e);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Device requested a parameter update that is invalid: {ex.Message}");

                e.Cancel = true;
                return;
            }

            // A true result means a user handler threw, and the peer's update request is then
            // rejected.
            if (await FireOnConnectionParametersUpdateRequestedEventAsync(updateParms, cancellationToken).ConfigureAwait(false))
            {
                Logger.Error("User OnConnectionParametersUpdateRequested handler threw exception. Rejecting Update Request!");

                e.Cancel = true;
                return;
            }

            if (updateParms.CancelUpdate)
            {
                Logger.Debug("User OnConnectionParametersUpdateRequested signal Cancel. Rejecting Update Request!");

                e.Cancel = true;
                return;
            }

            UpdateParmsFromCpd(e, updateParms);
        }

        private bool ValidateConnectionUpdateRequest(OnL2CapSignallingEventArgs e)
        {
            int maxCeLength = _cpDevice.GetMaxCeLength(_isHighPriority);

            // A peer request for a longer CE length than the policy allows for this priority is
            // rejected.
            if (e.MaxCeLength > maxCeLength)
            {
                return false;
            }

            return true;
        }

        #endregion

        IConnection IBleDeviceEx.Connection => _connection;

        #region Client Change Aware

        /// <summary>
        /// Gets or sets the Client Change Aware options
        /// </summary>
        public ClientChangeAwareOptions ClientChangeAware
        {
            get
            {
                // The lock is static and so shared by all devices, although the value it guards
                // belongs to one instance.
                lock (_clientChangeAwareLock)
                {
                    return _clientChangeAware;
                }
            }
            set
            {
                lock (_clientChangeAwareLock)
                {
                    _clientChangeAware = value;
                }
            }
        }

        #endregion

        #region General Device Operations

        public IConnection EnsureConnected()
        {
            EnsureNotDisposed();

            // The field is copied so the returned connection stays the same if _connection is
            // cleared concurrently; the null check reads the field.
            IConnection connection = _connection;

            if (_connection == null)
                throw new NotConnectedException("Not connected");

            EnsureNotUsbDisconnected();

            return connection;
        }

        private void EnsureNotUsbDisconnected()
        {
            if (_usbDisconnected)
                throw new UsbNotConnectedException("NoahLINK Wireless disconnected");
        }

        private void EnsureNotDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException("Device instance has been disposed");
        }

        public void EnsureNotConnected()
        {
            if(_connection != null)
                throw new NotConnectedException("Operation not possible on a connected device");
        }

        /// <summary>
        /// Returns true if the connected device is encrypted
        /// </summary>
        public bool IsEncrypted()
        {
            return IsConnected && _connection.GetSmpController().IsEncrypted;
        }

        /// <summary>
        /// Returns true if the device is bonded
        /// </summary>
        public bool IsBonded()
        {
            try
            {
                return IsConnected && _connection.GetSmpController().IsBonded;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Return security capabilities supported by both local and remote device
        /// </summary>
        public SecurityCapabilities BondingCapabilities()
        {
            return IsConnected
                ? Mappers.MapSecurityCapabilities(_connection.GetSmpController().Capabilities)
                : SecurityCapabilities.None;
        }

        /// <summary>
        /// Returns the encryption key size in bytes
        /// </summary>
        public int BondingKeySize()
        {
            return IsConnected ? _connection.GetSmpController().KeySize : 0;
        }

        public void UpdateValues(LeExtendedAdvertisingReport report)
        {
            _adDataStore.UpdateValues(report);
        }

        #endregion

        #region Private Members

        private bool IsScanMergingEnabled()
        {
            return this._controller.Options.AreFeaturesEnabled(FeatureFlags.RetainLastScanWhileConnecting);
        }

        #endregion

        public override int GetHashCode()
        {
            return _deviceId;
        }

        public override bool Equals(object obj)
        {
            // Equality is by reference, while hash codes come from _deviceId; equal objects still
            // share a hash.
            return this == obj;
        }

        private bool Equals(BleDevice other)
        {
            return base.Equals(other);
        }

        private async Task CloseConnectionAsync(CancellationToken cancellationToken)
        {
            if (!IsDisposed && IsConnected)
            {
                Logger.Debug("Disconnecting: {0}", Address);

                try
                {
                    // The MTU may still read 512, but it must be negotiated again on any new
                    // connection.
                    _mtuSizeNegotiated = false; //Connection is closed, MTU can still be 512, must be re-negotiated when reusing connection

                    await FireOnDisconnectEventEventAsync(HciErrorCode.ConnectionTerminatedByLocalHost, 
                        "Connection Terminated By Local Host", cancellationToken).ConfigureAwait(false);

                    // 22 is passed as the reason with waitForDisconnect false, because the
                    // disconnect event was already fired above.
                    await DisconnectInternalAsync(22, false, cancellationToken).ConfigureAwait(false); // Connection Terminated by Local Host
                }
                catch (Exception)
                {
                    // swallow
                }
            }
        }

        private async Task DisconnectInternalAsync(byte reason, bool waitForDisconnect,
            CancellationToken cancellationToken)
        {
            IConnection connection = _connection;

            // After a USB disconnect the link is certainly gone, so no HCI disconnect is sent, but
            // local cleanup below still runs.
            if (connection != null && !_usbDisconnected)
            {
                // If the USB is disconnected we know for sure that the link is terminated
                // If not, we should continue
                try
                {
                    DisconnectionResponse resp = await connection.DisconnectAsync((HciErrorCode)reason, waitForDisconnect, cancellationToken).ConfigureAwait(false);

                    if (!resp.IsSuccess)
                        Logger.Warn($"Disconnect failed : {resp.StatusMessage}");
                }
                catch (HciUnknownHandleException ex)
                {
                    Logger.Trace(ex, "HCI Unknown Connection Handle");
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"Disconnect exception : {ex.Message}");
                }
            }
            
            // Cleanup errors are kept and rethrown with their original stack only after cleanup
            // was attempted.
            Exception savedException = null;
            try
            {
                bool terminatedByLocalHost = reason == (byte)HciErrorCode.ConnectionTerminatedByLocalHost;

                await CloseDownConnectionAsync(terminatedByLocalHost, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                savedException = ex;
            }

            if (savedException != null)
            {
                ExceptionDispatchInfo.Capture(savedException).Throw();
            }
        }

        private async Task CloseDownConnectionAsync(bool terminatedByLocalHost, CancellationToken cancellationToken)
        {
            IConnection connection = _connection;

            if (connection != null)
            {
                try
                {
                    connection.Dispose();
                }
                catch
                {
                    // disconnected
                }

                // The channel-request handler is detached so a disposed connection no longer
                // routes requests to this device.
                _l2CapSignallingController.OnCreateChannelRequest -= SignallingControllerOnCreateChannelRequestAsync;

                _connection = null;
            }

            _mtuSizeNegotiated = false;

            Logger.Debug($"Disposing dynamic channels. TerminatedByLocalHost: {terminatedByLocalHost}");
            await DisposeDynamicChannelsAsync(terminatedByLocalHost, cancellationToken).ConfigureAwait(false);
            _cpDevice.DeviceAccess.RemoveDevice(this);
        }

        private static void UpdateParmsFromCpd(OnL2CapSignallingEventArgs parms, ConnectionUpdateParametersEventArgs updated)
        {
            parms.ConnIntervalMin = updated.MinConnectionIntervalMu;
            parms.ConnIntervalMax = updated.MaxConnectionIntervalMu;
            parms.SupervisionTimeout = updated.SupervisionTimeoutMu;
            parms.ConnLatency = updated.Latency;
            parms.MinCeLength = updated.MinCeLengthMu;
            parms.MaxCeLength = updated.MaxCeLengthMu;
        }

        private async Task EnsureConnectIsPossibleAsync(CancellationToken cancellationToken)
        {
            EnsureNotDisposed();
            if (IsConnected)
            {
                Logger.Error("Already connected to device (EnsureConnectIsPossible)");

                throw new AlreadyConnectedException("Already connected to device");
            }
            EnsureNotUsbDisconnected();

            await EnsureConnectionsCanBeCreatedAsync(_controller.Hci.NumberOfOpenConnections + 1, cancellationToken).ConfigureAwait(false);

            if (_controller.Hci.ConnectInProgress)
            {
                Logger.Error("Cannot execute more than one Connect call at the same time (EnsureConnectIsPossible)");

                throw new ConnectException(ConnectFailPhase.ConnectPhase, "Cannot execute more than one Connect call at the same time");
            }
        }

        #region Channel Acceptor

        private sealed class ChannelAcceptor : ICoCConnectionAcceptor, IDisposable
        {
            private BleDevice _device;
            private DynamicChannelCreateRequestEventArgs _channelRequestArgs;

            public ChannelAcceptor(BleDevice device, DynamicChannelCreateRequestEventArgs channelRequestArgs)
            {
                _device = device;
                _channelRequestArgs = channelRequestArgs;
            }

            public async Task<ICoChannel> AcceptConnectionAsync(ushort psm, CoCConnectionParms destinationParms, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, CancellationToken cancellationToken)
            {
                return await _device.ChannelAcceptCallbackAsync(psm, destinationParms, _channelRequestArgs, incomingDataCallback, creditsCallback, cancellationToken).ConfigureAwait(false);
            }

            public void RejectConnection(ConnectionRejectReason reason)
            {
                ChannelRejectCallback(_channelRequestArgs, reason);
            }

            public void Dispose()
            {
                _device = null;
                _channelRequestArgs = null;
            }
        }

        #endregion

        #region Dynamic ICoChannel Handling

        private async Task DisposeDynamicChannelsAsync(bool terminatedByLocalHost, CancellationToken cancellationToken)
        {
            // Coc-cleanup in case of radio or normal link loss
            try
            {
                // Iterates over a copy, because disconnecting a channel removes it from
                // _dynamicChannels through CoChannelDisconnect.
                var channels = _dynamicChannels.ToList();

                foreach (var channel in channels)
                {
                    await channel.ExternallyDisconnectedAsync(terminatedByLocalHost, cancellationToken).ConfigureAwait(false);

                    channel.Dispose();
                }
            }
#pragma warning disable 168
            catch (Exception ex)
#pragma warning restore 168
            {
                //Disposed already ignore
            }

            _dynamicChannels.Clear();
        }

        #endregion

        #region
        private void FreeControllerEvents()
        {
            IConnection conn = this._connection; // Free events

            if (conn != null && conn.IsConnected)
            {
                this._connection.SafeWithController((IHciController hciController) =>
                {
                    hciController.OnConnectionParametersUpdated -= FireOnConnectionParametersUpdatedEventAsync;
                });

                this._connection.SafeWithController((IAttController attController) =>
                {
                    attController.OnMtuSizeChange -= FireOnMtuSizeChangeEventAsync;
                });
            }
        }
        #endregion

        #region Object Overrides

        ///<summary>
        /// Returns a string that represents the current object.
        ///</summary>
        ///<returns>
        /// A string that represents the current object.
        ///</returns>
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            string name = DeviceName ?? "<unknown>";
            string address = Address ?? "<unknown address>";

            return IsDisposed ? $"Device Name: {name} - DISPOSED - ({address})" : $"Device Name: {name} ({address}), Advertisement: {AdvertisingDataStore.Advertisement}";
        }

        #endregion

        #region Dispose

        private void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                try
                {
                    Logger.Debug($"BleDevice Dispose. BleDevice instance: Object-Id: 0x{_objectId:X4} (IsConnected: {IsConnected})");

                    ClearAllPublicHandlersInternal();

                    //Hci event handler order not guaranteed, disconnect cb may come 
                    //AFTER this function. Thus, it is vital to clear these HCI event 
                    //handlers before the channel is disposed, we do it here
                    FreeControllerEvents();

                    // Dispose is synchronous, so the async cleanup is waited on here.
                    DisposeDynamicChannelsAsync(true, CancellationToken.None).Wait();

                    CloseConnectionAsync(CancellationToken.None).Wait();

                    _l2CapSignallingController?.Dispose();
                    _l2CapSignallingController = null;

                    _securityManager.Dispose();

                    _connection?.Dispose();
                    _connection = null;
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Exception disposing BleDevice instance");
                }

                // Set even when cleanup threw, so dispose runs at most once.
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Dispose the device
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
