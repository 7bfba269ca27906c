using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privevex.NLWSMAPI;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LeConnect;
using Syvonor.Core.Device;
using Syvonor.Domain;
using Syvonor.CPD.Device;
using Syvonor.CPD.GATT;

namespace Syvonor.CPD
{
    /// <summary>
    /// Builds a device from its Win32 device path and its enumeration index.
    /// </summary>
    public interface IUsbDeviceFactory
    {
        IDevice CreateUsbDevice(string devicePath, int index);
    }

    /// <summary>
    /// One attached adapter: scanning, connecting, address privacy, connection timing and firmware.
    /// Disposing it ends access to the adapter.
    /// </summary>
    public interface ICPDevice : IDisposable
    {
        event AsyncEventHandler<USBDisconnectEventArgs> OnUSBDisconnect;
        event AsyncEventHandler<USBResumeEventArgs> OnUSBResume;

        event AsyncEventHandler<BleHardwareErrorEventArgs> OnBleHardwareError;
        event AsyncEventHandler<ScannedDeviceUpdateEventArgs> OnScannedDevicesUpdates;
        event AsyncEventHandler<ScanStoppedEventArgs> OnScanStopped;
        /// <summary>
        /// Raised when a scan started with a duration runs out, alongside OnScanStopped.
        /// </summary>
        event AsyncEventHandler OnScanTimeout;

        /// <summary>
        /// Applies to the connect calls of this device.
        /// </summary>
        TimeSpan ConnectionTimeout { get; set; }
        DeviceCollection ScannedDevices { get; }

        Task<ILedControl> GetLEDAsync(CancellationToken cancellationToken = default);

        Task<IDeviceInfo> DeviceInfoAsync(CancellationToken cancellationToken = default);

        bool IsScanning { get; }

        IEnumeratedDevice EnumeratedDevice { get; }

        object Tag { get; set; }

        Task<bool> NeedsFirmwareUpdateAsync(CancellationToken cancellationToken = default);

        bool IsInitialized { get; }

        /// <summary>
        /// True when the device was initialized with an IRK, so its local address is a resolvable
        /// private address.
        /// </summary>
        bool IsUsingIrk { get; }

        bool IsDeviceOnDeviceIdentityList(DeviceIdentity di);

        List<DeviceIdentity> GetDevicesOnDeviceIdentityList();

        IGattServer GattServer { get; }

        IDeviceAccess DeviceAccess { get; set; }

        #region CancelableAPI

        /// <summary>
        /// A null timeout leaves that stage of the command without a set timeout value.
        /// </summary>
        void SetHciCommandTimeout(HciCommandType hciCommand, TimeSpan? commandStatusTimeout, TimeSpan? commandCompletedTimeout);

        void SetCoCTimeout(CoCCommandType coCCommand, TimeSpan timeout);

        /// <summary>
        /// Sets the HCI command timeouts to the default values.
        /// Since the default values are not static, the values are set to the default values for the device.
        /// </summary>
        void SetHciCommandTimeoutsToDefault();

        /// <summary>
        /// Must complete before scanning or connecting; IsInitialized reports whether it has.
        /// </summary>
        Task InitializeAsync(CancellationToken cancellationToken = default);

        Task InitializeAsync(AddressWithoutType staticRandomAddress, CancellationToken cancellationToken = default);

        /// <summary>
        /// The IRK is the identity resolving key used to make resolvable private local addresses.
        /// </summary>
        Task InitializeAsync(byte[] irk, CancellationToken cancellationToken = default);

        Task InitializeAsync(AddressWithoutType staticRandomAddress, byte[] irk, CancellationToken cancellationToken = default);

        Task CancelConnectionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Once limits the scan to a single pass; the other overloads add active scanning and a
        /// duration.
        /// </summary>
        Task<ScanStatus> StartScanningAsync(bool once, CancellationToken cancellationToken = default);

        Task<ScanStatus> StartScanningAsync(bool once, bool active, CancellationToken cancellationToken = default);

        Task<ScanStatus> StartScanningAsync(bool once, TimeSpan duration, CancellationToken cancellationToken = default);

        Task<ScanStatus> StartScanningAsync(bool once, bool active, TimeSpan duration, CancellationToken cancellationToken = default);

        Task<ScanStatus> StartScanningAsync(StartScanParameters scanParameters, CancellationToken cancellationToken = default);

        Task StopScanningAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The bool return tells whether a scan was running and was paused, so ResumeScanningAsync
        /// is only meaningful after true.
        /// </summary>
        Task<bool> PauseScanningAsync(CancellationToken cancellationToken = default);

        Task ResumeScanningAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Completes when the scan ends and returns why, including Paused.
        /// </summary>
        Task<ScanStopReason> WaitForScanAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The resolving list holds peer IRKs so the controller can resolve their private
        /// addresses; its capacity comes from ReadResolvingListSizeAsync.
        /// </summary>
        Task AddToResolvingListAsync(DeviceIdentity di, CancellationToken cancellationToken = default);

        Task AddToResolvingListAsync(IEnumerable<DeviceIdentity> di, CancellationToken cancellationToken = default);

        Task RemoveFromResolvingListAsync(DeviceIdentity di, CancellationToken cancellationToken = default);

        Task<byte> ReadResolvingListSizeAsync(CancellationToken cancellationToken = default);

        Task ClearResolvingListAsync(CancellationToken cancellationToken = default);

        Task<AddressWithoutType> ReadPeerResolvablePrivateAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken = default);

        Task<AddressWithoutType> ReadLocalResolvablePrivateAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken = default);

        /// <summary>
        /// The string and Address overloads act on the same whitelist; the string form carries no
        /// address type of its own.
        /// </summary>
        Task AddToWhitelistAsync(string address, CancellationToken cancellationToken = default);

        Task AddToWhitelistAsync(Address address, CancellationToken cancellationToken = default);

        Task ClearWhitelistAsync(CancellationToken cancellationToken = default);

        Task RemoveFromWhitelistAsync(string address, CancellationToken cancellationToken = default);

        Task RemoveFromWhitelistAsync(Address address, CancellationToken cancellationToken = default);

        /// <summary>
        /// Replaces the whole whitelist with the given addresses rather than adding to it.
        /// </summary>
        Task SetWhitelistAsync(IEnumerable<Address> addresses, CancellationToken cancellationToken = default);

        Task SetWhitelistAsync(IEnumerable<string> addresses, CancellationToken cancellationToken = default);

        /// <summary>
        /// CancellationToken comes first here so the addresses can be passed as a params list.
        /// </summary>
        Task SetWhitelistAsync(CancellationToken cancellationToken = default, params Address[] addresses);

        Task SetWhitelistAsync(CancellationToken cancellationToken = default, params string[] addresses);

        /// <summary>
        /// Sets the Bluetooth address of the local CPD device as the device address of the currently used NoahLink Wireless.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>The set address as an Address.</returns>
        /// <exception cref="CPDException">Thrown when the local address cannot be read or set.</exception>
        Task<Address> SetLocalBluetoothAddressAsync(CancellationToken cancellationToken = default);

        Task<Address> GetLocalBluetoothAddressAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Obtains the local public Bluetooth address (if set) as an <see cref="Address"/>.
        /// If no <b>public</b> device address is available (local address type public public)
        /// or the address type is not public, <c>null</c> is returned.
        /// </summary>
        /// <returns></returns>
        Task<Address> GetLocalPublicBluetoothAddressAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets a <see cref="AddressType.RandomDevice"/> as local address (as an <see cref="Address"/>,
        /// by setting the local IRK to the one stored in the session and calculating the random
        /// resolvable private address.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Address> SetRandomRpaFromIrkAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets a <see cref="AddressType.RandomDevice"/> as local address by using
        /// the full 48-bit, random value not resulting in a resolvable private address (NRPA) is chosen.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Address> SetRandomNrpaAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Divides the connection slots between high and low priority links;
        /// maxConnectionIntervalMs caps the interval in milliseconds.
        /// </summary>
        Task SetConnectionPolicyAsync(int numberOfHighPriorityConnections, int numberOfLowPriorityConnections, float maxConnectionIntervalMs, CancellationToken cancellationToken = default);

        Task SetConnectionPolicyAsync(int numberOfHighPriorityConnections, int numberOfLowPriorityConnections, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the level actually applied, which can differ from the one requested.
        /// </summary>
        Task<TxPowerLeveldBm> SetTxPowerLevelAsync(TxPowerLeveldBm level, CancellationToken cancellationToken = default);

        /// <summary>
        /// Initializes Connection Subrating (CSS), a.k.a Anchor Points, for this BCP session.
        /// Once called, the session becomes able to perform CSS on connections.
        ///
        /// Does
        /// 1.Mark session as CSS enabled
        /// 2.Set default number of high- and low-priority connections
        /// 3.Set connection priority policy
        /// 4.Set super frame timings (slot period in microseconds, number of slots)
        /// 5.Send Tx power calibration to hardware
        ///
        /// Does not (relevant Bluetooth LE command execution) :
        /// - LeSetEventMask (0x2009)
        /// - ReadLocalSupportedCommandsCommand (0x1002)
        /// - LeSetDefaultPhy (0x2031)
        /// - LeReadMaximumAdvertisingDataLength(0x203A)
        /// - LeReadMaximumDataLengthCommand (0x201F)
        ///
        /// </summary>
        /// <param name="slotPeriodUs">Super frame slot period in microseconds</param>
        /// <param name="numberOfSlots">Number of consecutive slots (0-14)</param>
        /// <param name="maxNumberOfHighPriorityConnections">the maximum number of connections requiring high priority treatment</param>
        /// <param name="maxNumberOfLowPriorityConnections">the maximum number of connections requiring low priority treatment</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task InitializeCSSAsync(uint slotPeriodUs, uint numberOfSlots, ushort maxNumberOfHighPriorityConnections, ushort maxNumberOfLowPriorityConnections, CancellationToken cancellationToken = default);

        /// <summary>
        /// Null leaves the rollover frequency for initiator resolvable addresses unset.
        /// </summary>
        void SetInitiatorRandomAddressRolloverFrequency(TimeSpan? frequencyOfInitiatorResolvableAddressChanges);
        /// <summary>
        /// Re-configures Connection Subrating (CSS) and re-calculates the Tx dBm hardware setting after a changed connection priority may have been set.
        ///
        /// </summary>
        /// <param name="slotPeriodUs">Super frame slot period in microseconds</param>
        /// <param name="numberOfSlots">Number of consecutive slots (0-14)</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task ConfigureCSSAsync(uint slotPeriodUs, uint numberOfSlots, CancellationToken cancellationToken = default);

        /// <summary>
        /// Enables Connection Subrating (CSS) if enable is set to true and the central device supports it and the CSS is configured (done by InitializeCSSAsync method).
        /// </summary>
        /// <param name="enable">true if CSS shall be enabled</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="CPDException">Thrown when the central does not support css or the css is not configured</exception>
        Task EnableCSSAsync(bool enable, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets the slot length and number of slots used for "Notification Split" on a per-connection basis
        /// </summary>
        /// <param name="highPriorityDevice">Used to assess whether it is a high priority device</param>
        /// <param name="mode">Used to assess the correct slot</param>
        Task SetConnectionThroughputModeAsync(IBleDevice highPriorityDevice, ConnectionThroughputMode mode, CancellationToken cancellationToken = default);

        /// <summary>
        /// This function should not be used, but it remains for use by other applications for now
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        string GetCssDeviceInfo(IBleDevice device);

        /// <summary>
        /// Sets the best antenna as 'Internal' or 'External'
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task SetAntennaAsync(Antenna antenna, CancellationToken cancellationToken = default);

        /// <summary>
        /// Chooses the scan mode used by later scans.
        /// </summary>
        Task SetScanModeAsync(ScanMode mode, CancellationToken cancellationToken = default);

        /// <summary>
        /// The address type states which local address the IRK is applied to.
        /// </summary>
        Task SetLocalIRK(AddressType type, byte[] irk, CancellationToken cancellationToken = default);

        Task LeSetDefaultPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads the local LE supported features.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>LeSupportedFeatures</returns>
        /// <exception cref="CPDException">Thrown if the command fails</exception>
        Task<LeSupportedFeatures> LeReadLocalSupportedFeaturesAsync(CancellationToken cancellationToken = default);

        #endregion

        /// <summary>
        /// Intervals are in milliseconds as doubles; latency is a count of connection events that
        /// may be skipped, and supervisionTimeout is in controller units.
        /// </summary>
        Task<IBleDevice> ConnectToBleDeviceAsync(
            string address,
            BleAddressType addressType,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The handler is attached before the connection is made, so a disconnect during connect is
        /// not missed.
        /// </summary>
        Task<IBleDevice> ConnectToBleDeviceAsync(
            string address,
            BleAddressType addressType,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The callback runs with the new device before connecting so handlers can be attached in
        /// time.
        /// </summary>
        Task<IBleDevice> ConnectToBleDeviceAsync(
            string address,
            BleAddressType addressType,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Address carries its own type, so no BleAddressType is passed.
        /// </summary>
        Task<IBleDevice> ConnectToBleDeviceAsync(
            Address address,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            CancellationToken cancellationToken = default);

        Task<IBleDevice> ConnectToBleDeviceAsync(
            Address address,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Raw address bytes; the address type is passed apart.
        /// </summary>
        Task<IBleDevice> ConnectToBleDeviceAsync(
            byte[] address,
            BleAddressType addressType,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            CancellationToken cancellationToken = default);

        Task<IBleDevice> ConnectToBleDeviceAsync(
            byte[] address,
            BleAddressType addressType,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler,
            CancellationToken cancellationToken = default);

        Task<IBleDevice> ConnectToBleDeviceAsync(
            byte[] address,
            BleAddressType addressType,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Reconnects a device that already exists, keeping its identity.
        /// </summary>
        Task<IBleDevice> ConnectToBleDeviceAsync(
            IBleDevice bleDevice,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler,
            CancellationToken cancellationToken = default);

        Task<IBleDevice> ConnectToBleDeviceAsync(
            IBleDevice bleDevice,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes connection parameters for 1M and 2M PHYs separately; skipBondingAfterConnect
        /// leaves out the bonding step after the link is up.
        /// </summary>
        Task<IBleDevice> ConnectToBleDeviceAsync(
            string address,
            BleAddressType addressType,
            ConnectionPhyParameters phy1MParams,
            ConnectionPhyParameters phy2MParams,
            bool highPriority,
            EventHandlerSetupCallback eventHandlerSetupCallback,
            DeviceIdentity deviceIdentity,
            bool skipBondingAfterConnect,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// Connects the BLE Device in DeviceIdentity.
        /// Resolves an RPA if in private mode and the device identity list contains its IRK.
        ///
        /// Throws an DeviceIdentityEmptyException Exception, if the DeviceIdentity has not enough information to connect.
        /// </summary>
        /// <param name="deviceIdentity"></param>
        /// <param name="minConnectionInterval"></param>
        /// <param name="maxConnectionInterval"></param>
        /// <param name="latency"></param>
        /// <param name="highPriority"></param>
        /// <param name="supervisionTimeout"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IBleDevice> ConnectToDeviceIdentityAsync(
            DeviceIdentity deviceIdentity,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Connects the BLE Device in DeviceIdentity.
        /// Resolves an RPA if in private mode and the device identity list contains its IRK.
        ///
        /// Throws an DeviceIdentityEmptyException Exception, if the DeviceIdentity has not enough information to connect.
        /// </summary>
        /// <param name="deviceIdentity"></param>
        /// <param name="minConnectionInterval"></param>
        /// <param name="maxConnectionInterval"></param>
        /// <param name="latency"></param>
        /// <param name="highPriority"></param>
        /// <param name="supervisionTimeout"></param>
        /// <param name="disconnectEventHandler"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IBleDevice> ConnectToDeviceIdentityAsync(
            DeviceIdentity deviceIdentity,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            AsyncEventHandler<DisconnectEventArgs> disconnectEventHandler,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Connects the BLE Device in DeviceIdentity.
        /// Resolves an RPA if in private mode and the device identity list contains its IRK.
        ///
        /// Throws an DeviceIdentityEmptyException Exception, if the DeviceIdentity has not enough information to connect.
        /// </summary>
        /// <param name="deviceIdentity"></param>
        /// <param name="minConnectionInterval"></param>
        /// <param name="maxConnectionInterval"></param>
        /// <param name="latency"></param>
        /// <param name="highPriority"></param>
        /// <param name="supervisionTimeout"></param>
        /// <param name="eventHandlerSetupCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IBleDevice> ConnectToDeviceIdentityAsync(
           DeviceIdentity deviceIdentity,
           double minConnectionInterval,
           double maxConnectionInterval,
           ushort latency,
           bool highPriority,
           ushort supervisionTimeout,
           EventHandlerSetupCallback eventHandlerSetupCallback,
           CancellationToken cancellationToken = default);


        /// <summary>
        /// Connects the BLE Device in DeviceIdentity.
        /// Resolves an RPA if in private mode and the device identity list contains its IRK.
        ///
        /// Throws an DeviceIdentityEmptyException Exception, if the DeviceIdentity has not enough information to connect.
        /// </summary>
        /// <param name="deviceIdentity"></param>
        /// <param name="minConnectionInterval"></param>
        /// <param name="maxConnectionInterval"></param>
        /// <param name="latency"></param>
        /// <param name="highPriority"></param>
        /// <param name="supervisionTimeout"></param>
        /// <param name="eventHandlerSetupCallback"></param>
        /// <param name="skipBondingAfterConnect"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IBleDevice> ConnectToDeviceIdentityAsync(
            DeviceIdentity deviceIdentity,
            double minConnectionInterval,
            double maxConnectionInterval,
            ushort latency,
            bool highPriority,
            ushort supervisionTimeout,
            EventHandlerSetupCallback eventHandlerSetupCallback, bool skipBondingAfterConnect, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates a device object only; nothing is sent to the peer until a connect call.
        /// </summary>
        IBleDevice CreateBleDevice(string address, BleAddressType addressType);

        IBleDevice CreateBleDevice(byte[] address, BleAddressType addressType);

        IBleDevice CreateBleDevice(Address address);

        /// <summary>
        /// Async because resolving a DeviceIdentity may need the controller.
        /// </summary>
        Task<IBleDevice> CreateBleDeviceAsync(DeviceIdentity deviceIdentity, CancellationToken cancellationToken = default);

        IBleDevice CreateFromBleDevice(IBleDevice bleDevice);

        /// <summary>
        /// Gives direct access to the NoahLink Wireless API underneath, outside the wrapped
        /// operations.
        /// </summary>
        NLWSMAPI GetNLWSMAPI();
    }

    /// <summary>
    /// Paused is reported when a scan stops through PauseScanningAsync and can still be resumed.
    /// </summary>
    public enum ScanStopReason
    {
        None,
        UserStopped,
        Timeout,
        Error,
        NoahLinkDisconnected,
        Paused
    }
}
