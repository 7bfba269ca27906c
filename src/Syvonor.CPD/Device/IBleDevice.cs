using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core.Domain;
using Syvonor.CPD.Device.COC;
using Syvonor.CPD.GATT;
using Syvonor.CPD.Internal;
using Syvonor.Domain;
using Syvonor.GATT.Domain;
using Syvonor.GATT.Server;
using LeConnect = Syvonor.Communication.Base.HCI.LeConnect;

#nullable enable

namespace Syvonor.CPD.Device
{
    /// <summary>
    /// Public contract for one remote peripheral. Connection, GATT client calls, credit-based
    /// channels and security all go through it. Disposing it ends its use as a device object.
    /// </summary>
    public interface IBleDevice : IDisposable
    {
        /// <summary>
        /// Calling WaitPendingWriteOperations will wait until all WriteAsync operations that are already in send buffer
        /// are sent and acknowledged (write response).  Any write commands called in this thread while the wait is in progress
        /// will return the GATT call immediately and increase the queue size.
        /// </summary>
        void WaitPendingWriteOperations();

        /// <summary>
        /// <see cref="WaitPendingWriteOperations()"/>
        /// </summary>
        /// <param name="cancellationToken"></param>
        void WaitPendingWriteOperations(CancellationToken cancellationToken = default);

        /// <summary>
        /// Calling WaitPendingWriteOperations will wait until all WriteAsync operations that are already in send buffer
        /// are sent and acknowledged (write response).  Any write commands called in this thread while the wait is in progress
        /// will return the GATT call immediately and increase the queue size.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns>True if queue empty, false is queue not empty</returns>
        bool WaitPendingWriteOperations(TimeSpan timeout);

        /// <summary>
        /// <see cref="WaitPendingWriteOperations(TimeSpan)"/>
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        bool WaitPendingWriteOperations(TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Calling WaitPendingWriteOperations will wait until all WriteAsync operations that are already in send buffer
        /// are sent and acknowledged (write response).  Any write commands called in this thread while the wait is in progress
        /// will return the GATT call immediately and increase the queue size.
        /// </summary>
        /// <param name="millisecondsTimeout"></param>
        /// <returns>True if queue empty, false is queue not empty</returns>
        bool WaitPendingWriteOperations(int millisecondsTimeout);

        /// <summary>
        /// <see cref="WaitPendingWriteOperations(int)"/>
        /// </summary>
        /// <param name="millisecondsTimeout"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        bool WaitPendingWriteOperations(int millisecondsTimeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the owning ICPD.
        /// </summary>
        ICPDevice CpDevice { get; }

        /// <summary>
        /// Get the DeviceId
        /// </summary>
        int DeviceId { get; }

        /// <summary>
        /// Get the ConnectionHandle
        /// </summary>
        ConnectionHandle ConnectionHandle { get; }

        /// <summary>
        /// Get ATT MTU size or 23 if not negotiated
        /// </summary>
        int MtuSize { get; }

        /// <summary>
        /// Indicates the ATT MTU Exchange Request was successfully negotiated.
        /// </summary>
        bool MtuSizeNegotiated { get; }

        /// <summary>
        /// A non-configurable setting, but this tells if the connection was established using HiPriority.  On NL2 this tells if the
        /// Le Connect used min interval &lt; 30ms.  Reconnections are also initiated the same way.
        /// </summary>
        bool IsHighPriority { get; }

        /// <summary>
        /// Container which has all advertising data from the lastest universe scan received.
        /// </summary>
        AdDataStore AdvertisingDataStore { get; }

        /// <summary>
        /// The actual (public, static or resolved) address of the device.
        /// </summary>
        Address ActualAddress { get; }

        /// <summary>
        /// Get the device address.  Returns the public address if available, otherwise a static address.
        /// This will change after entering one of the privacy modes or bonding.  You can disable bonding-induced 
        /// changes by setting ICPDevice.BondingAddressChangeDisabled = true.
        /// Setting this property will cause another device with the same address on the list to be disconnected prior to connecting.
        /// </summary>
        /// <value>The address.</value>
        String Address { get; }

        /// <summary>
        /// Get the address type of the device.
        /// </summary>
        /// <value>The type of the address.</value>
        BleAddressType AddressType { get; }

        /// <summary>
        /// Querys the device name asynchronously.  This data is temporarily cached.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>System.String.</returns>
        Task<String> DeviceNameAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Querys the device appearance asynchronously.  This data is temporarily cached.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>System.String.</returns>
        Task<int> DeviceAppearanceAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the services on the device.
        /// Services will remain cached across multiple connections.
        /// </summary>
        /// <value>All services.</value>
        ServiceCollection Services { get; }

        /// <summary>
        /// Returns the security manager object.
        /// </summary>
        ISecurityManager SecurityManager { get; }

        /// <summary>
        /// Returns true if the device is connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets the RSS i
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>System.Int32.</returns>
        Task<int> GetRSSIAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// This is the timeout for CoC (L2Cap) connection completion.  By default it follows the packet response timeout from ICPD.
        /// Connection is completed and remotely accepted with this timeout in ms.
        /// Corresponds to Stage 4 timeout in Core Volune 3 Part A 6.3.5.  There are no timeouts in stages 1-3 but
        /// other timeouts may affect operations.
        ///
        /// If the timeout is exceeded, the channel will be rejected by the Nibelung.  The Slave sLoc and
        /// Slave receive Credits will not be released until  an await timeout releases the results of the stage 3 result.
        /// Minimum value is 1000ms.
        /// </summary>
        TimeSpan CoCConnectTimeout { get; set; }

        /// <summary>
        /// Allows a tag to be associated with the device object.  Extender will use this to store internal references for this device.
        /// But external software may use this also.
        /// </summary>
        Object? Tag { get; set; }

        /// <summary>
        /// Sets or returns the behavior for Client Supported Features and Service Changed Indications.  Changes take effect during the next
        /// connection, or securing a prior bond.
        /// </summary>
        ClientChangeAwareOptions ClientChangeAware { get; set; }

        /// <summary>
        /// Triggered when the device disconnects
        /// </summary>
        event AsyncEventHandler<DisconnectEventArgs>? OnDisconnect;

        /// <summary>
        /// Triggered when the packet length exchange process is completed.
        /// Change the packets on the device using UpdatePacketLengthAsync.
        /// </summary>
        event AsyncEventHandler<PacketLengthUpdateEventArgs>? OnPacketLengthUpdate;

        /// <summary>
        /// Triggered when the connection parameters have been updated.
        /// </summary>
        event AsyncEventHandler<ConnectionUpdatedEventArgs>? OnConnectionParametersUpdated;

        /// <summary>
        /// Triggered when the slave device has requested updated connection parameters
        /// Update the parameters using UpdateConnectionParamatersMsAsync().
        /// </summary>
        event AsyncEventHandler<ConnectionUpdateParametersEventArgs>? OnConnectionParametersUpdateRequested;

        /// <summary>
        /// Triggered when the MtuSize has changed.
        /// Change the MTU using NegotiateMtuAsync.
        /// </summary>
        event AsyncEventHandler<MtuSizeChangedEventArgs>? OnMtuSizeChanged;


        /// <summary>
        /// Triggered when a notification is received from an enabled characteristic.
        /// </summary>
        event AsyncEventHandler<NotificationEventArgs>? OnNotification;

        /// <summary>
        /// Triggered when an indication is received from an enabled indication.
        /// </summary>
        event AsyncEventHandler<IndicationEventArgs>? OnIndication;

        /// <summary>
        /// If processing an incoming connection request this delegate is called, if set.
        /// </summary>
        CoCConnectionRequestDelegate? OnCoCConnectionRequest { get; set; }

        /// <summary>
        /// Create a new CoCChannel.  The slave must connect to this PSM in the default mode.
        /// </summary>
        /// <param name="slavePsm"></param>
        /// <param name="sduSize"></param>
        /// <param name="initialCredits"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>ICPDDCoChannel</returns>
        Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort initialCredits, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create a new CoCChannel with the defined pduSize.  The slave must connect to this PSM in the default mode.
        /// </summary>
        /// <param name="slavePsm"></param>
        /// <param name="sduSize"></param>
        /// <param name="initialCredits"></param>
        /// <param name="pduSize"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>ICPDDCoChannel</returns>
        Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort pduSize, ushort initialCredits, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create a new CoCChannel with the specified incoming data callback.  Slave must connect to this PSM in the default mode.
        /// </summary>
        /// <param name="slavePsm"></param>
        /// <param name="sduSize"></param>
        /// <param name="initialCredits"></param>
        /// <param name="incomingDataCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>ICPDDCoChannel</returns>
        Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create a new CoCChannel.  Slave must connect to this PSM in the default mode.
        /// </summary>
        /// <param name="slavePsm"></param>
        /// <param name="sduSize"></param>
        /// <param name="initialCredits"></param>
        /// <param name="incomingDataCallback"></param>
        /// <param name="creditsCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>ICPDDCoChannel</returns>
        Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create a new CoCChannel.  Slave must connect to this PSM in the default mode.
        /// </summary>
        /// <param name="slavePsm"></param>
        /// <param name="sduSize"></param>
        /// <param name="pduSize"></param>
        /// <param name="initialCredits"></param>
        /// <param name="incomingDataCallback"></param>
        /// <param name="creditsCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>ICPDDCoChannel</returns>
        Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort pduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, CancellationToken cancellationToken = default);

        /// <summary>
        /// This method overload creates an ICoChannel object and adds it to this device's CoChannel list.
        /// The channel is also connected (negotiated).  Supplied callbacks will be called when the corresponding event occurs.
        /// 
        /// This overbload allows completely specifying the CoChannel creation process.
        /// </summary>
        /// <param name="slavePsm"></param>
        /// <param name="sduSize"></param>
        /// <param name="pduSize"></param>
        /// <param name="initialCredits"></param>
        /// <param name="incomingDataCallback"></param>
        /// <param name="creditsCallback"></param>
        /// <param name="onDisconnectHandler"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ICoChannel> CreateCoChannelAsync(ushort slavePsm, ushort sduSize, ushort pduSize, ushort initialCredits, CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback, AsyncEventHandler<CoChannelDisconnectEventArgs> onDisconnectHandler, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the connection parameters, if connected, null if not.
        /// </summary>
        /// <returns>Connection.ConnectionParameters.</returns>
        ConnectionParameters GetConnectionParameters();

        /// <summary>
        /// Updates the packet length asychronously.  The octets argument must be between 27 and 251, and must
        /// be a value the controller allows.  Also the time cannot exceed that allowed.  The controller will return these LESuggestedOctets
        /// and LESuggestedTime if successful.  Returns true/false and sets the LESuggestedOctets and LESuggestedTime properties accordingly.
        /// If the device does not support the remote device supports it.  Reading this capability is also synchronous when first connecting.
        /// You must check the RemoteControllerCapabilities
        /// </summary>
        /// <param name="requestedLength">The octets.</param>
        /// <param name="cancellationToken"></param>
        Task UpdatePacketLengthAsync(int requestedLength, CancellationToken cancellationToken = default);

        /// <summary>
        /// Vendor specific packet length update.  Use UpdatePacketLengthAsync for standard.  The Silicon Labs BLE23 chips support VS mode
        /// for this command to set Tx and Rx buffer size separately.  The octets argument for either Tx or Rx must be between 27 and 251, 
        /// and must also respect the controller's maximum values.
        /// 
        /// To revert to standard mode, set the properties LESuggestedRxOctets and LESuggestedRxOctets to standard values after this API returns.
        /// </summary>
        /// <param name="requestedTxLength"></param>
        /// <param name="requestedRxLength"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task UpdatePacketLengthVSAsync(int requestedTxLength, int requestedRxLength, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets the phy for the current device.  Core Volume 4, Part E, 7.8.49
        /// </summary>
        /// <param name="cancellationToken"></param>
        Task SetPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads the phy.  Core Volume 4, Part E, 7.8.47.
        /// </summary>
        /// <param name="cancellationToken"></param>
        Task ReadPhyAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Read the Peer Resolvable Private Address from the device synchronously.
        /// </summary>
        Task<AddressWithoutType> ReadPeerResolvablePrivateAddressAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Read the Local Resolvable Private Address from the device synchronously.
        /// </summary>
        Task<AddressWithoutType> ReadLocalResolvablePrivateAddressAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Initiates a connection to the BT Device asynchronously.  Uses Min ConnectionInterval (min), Max ConnectionInterval (max),
        /// Slave Latency (latency) and Supervision Timeout (supervisionTimeout).  These chosen settings are
        /// completed when the connecting device receives a "Connect Parameter Update" from the remote device.
        /// updatedConnectionParameters
        ///
        /// The allowable ranges are defined by Core Volume 6, Part B, 4.5.1 <see href="https://www.bluetooth.com/specifications/bluetooth-core-specification">6.B.4.5</see></p>
        /// Max Connection Interval: 7.5 - 4000.0ms
        /// Slave Latency: 0 - 499
        /// Supervision Timeout: 100 - 32000ms
        /// Also either Max Connection Interval = or >= (1+Slave Latency) * Max Connection Interval * 2.
        ///
        /// Additionally only a minimum interval of 30ms is allowed by the host.  Some controllers allow as low as 7.5ms.
        /// 
        /// The library may adjust the connection timing slightly to help with anchoring.  The maximum time adjustment is based on the setting
        /// of the maxTnVariance setting.
        /// </summary>
        /// <param name="minConnectionInterval">The minimum connection interval.</param>
        /// <param name="maxConnectionInterval">The maximum connection interval.</param>
        /// <param name="latency">The latency.</param>
        /// <param name="highPriority">If set to <c>true</c> [high priority].</param>
        /// <param name="supervisionTimeout">The supervision timeout.</param>
        /// <param name="cancellationToken"></param>
        /// <param name="filterPolicy"></param>
        ///
        Task ConnectAsync(double minConnectionInterval, double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout, CancellationToken cancellationToken = default, LeConnect.LeExtendedConnectFilterPolicy filterPolicy = LeConnect.LeExtendedConnectFilterPolicy.ConnectToTheAdvertiserListIsNotUsed, bool phy2M = false);

        /// <summary>
        /// This overload has no defaults, so callers give the filter policy, setup callback,
        /// bonding skip flag and 2M PHY choice explicitly. The event handler setup callback is
        /// passed in with the connect call rather than attached afterwards.
        /// </summary>
        Task ConnectAsync(double minConnectionInterval, double maxConnectionInterval, ushort latency, bool highPriority, ushort supervisionTimeout, LeConnect.LeExtendedConnectFilterPolicy filterPolicy, EventHandlerSetupCallback eventHandlerSetupCallback, bool skipBondingAfterConnect, CancellationToken cancellationToken, bool phy2M);
        
        /// <summary>
        /// Connects using separate parameter sets for the 1M and 2M PHYs instead of single interval
        /// values. Every argument is required, including the bonding skip flag and the handler
        /// setup callback.
        /// </summary>
        Task ConnectAsync(LeConnect.ConnectionPhyParameters phy1MParams, LeConnect.ConnectionPhyParameters phy2MParams, bool highPriority, LeConnect.LeExtendedConnectFilterPolicy filterPolicy, CancellationToken cancellationToken, EventHandlerSetupCallback eventHandlerSetupCallback, bool skipBondingAfterConnect);

        /// <summary>
        /// Connects to a device using multiple PHY parameters
        /// </summary>
        /// <param name="phy1MParams">PHY parameters for 1M PHY</param>
        /// <param name="phy2MParams">PHY parameters for 2M PHY</param>
        /// <param name="highPriority">Whether high priority connection is required</param>
        /// <param name="filterPolicy">Filter policy for connection</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="eventHandlerSetupCallback">Callback to setup event handlers</param>
        /// <param name="skipBondingAfterConnect">Skip bonding after connection</param>
        Task ConnectAsync_Mu(LeConnect.LeExtendedConnectionPhyParameters phy1MParams, LeConnect.LeExtendedConnectionPhyParameters phy2MParams, bool highPriority, LeConnect.LeExtendedConnectFilterPolicy filterPolicy, CancellationToken cancellationToken, EventHandlerSetupCallback eventHandlerSetupCallback, bool skipBondingAfterConnect);

        /// <summary>
        /// Cancel the connection attempt to this peripheral.
        /// </summary>
        Task CancelConnectionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Disconnects the remote device asynchronously.
        /// </summary>
        Task DisconnectAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the connection parameters asynchronously.
        /// If one of the parameters is out of allowable range the device will truncate the parameter to the proper
        /// value so parameters will always complete.  This method may not complete with the exact values
        /// requested.
        ///
        /// The allowable ranges are defined by Core Volume 6, Part B, 4.5.1 <see href="https://www.bluetooth.com/specifications/bluetooth-core-specification">6.B.4.5</see></p>
        /// Max Connection Interval: 7.5 - 4000.0ms
        /// Slave Latency: 0 - 499
        /// Supervision Timeout: 100 - 32000ms
        /// Also either Max Connection Interval = or >= (1+Slave Latency) * Max Connection Interval * 2.
        ///
        /// Additionally only a minimum interval of 30ms is allowed by the host.  Some controllers allow as low as 7.5ms.
        /// Be especially careful about latency - in order to accept a latency less than 0, the above formula must
        /// be satisified.  If latency is rejected a successful reconnection might not occur - keep latency at 0.
        /// </summary>
        /// <param name="minConnectionIntervalMs">The minimum connection interval.</param>
        /// <param name="maxConnectionIntervalMs">The maximum connection interval.</param>
        /// <param name="latency">The max connection interval.</param>
        /// <param name="supervisionTimeoutMs">The supervision timeout.</param>
        /// <param name="cancellationToken"></param>
        Task UpdateConnectionParametersMsAsync(double minConnectionIntervalMs, double maxConnectionIntervalMs, ushort latency, ushort supervisionTimeoutMs, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the connection parameters asynchronously.
        /// If one of the parameters is out of allowable range the device will truncate the parameter to the proper
        /// value so parameters will always complete.  This method may not complete with the exact values
        /// requested.
        ///
        /// The allowable ranges are defined by Core Volume 6, Part B, 4.5.1 <see href="https://www.bluetooth.com/specifications/bluetooth-core-specification">6.B.4.5</see></p>
        /// Max Connection Interval: 7.5 - 4000.0ms
        /// Slave Latency: 0 - 499
        /// Supervision Timeout: 100 - 32000ms
        /// Also either Max Connection Interval = or >= (1+Slave Latency) * Max Connection Interval * 2.
        ///
        /// Additionally only a minimum interval of 30ms is allowed by the host.  Some controllers allow as low as 7.5ms.
        /// Be especially careful about latency - in order to accept a latency less than 0, the above formula must
        /// be satisified.  If latency is rejected a successful reconnection might not occur - keep latency at 0.
        /// </summary>
        /// <param name="minConnectionIntervalMs">The minimum connection interval.</param>
        /// <param name="maxConnectionIntervalMs">The maximum connection interval.</param>
        /// <param name="latency">The max connection interval.</param>
        /// <param name="supervisionTimeoutMs">The supervision timeout.</param>
        /// <param name="minCeLengthMs"></param>
        /// <param name="maxCeLengthMs"></param>
        /// <param name="cancellationToken"></param>
        Task UpdateConnectionParametersMsAsync(double minConnectionIntervalMs, double maxConnectionIntervalMs, ushort latency, ushort supervisionTimeoutMs, double minCeLengthMs, double maxCeLengthMs, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the connection parameters asynchronously.
        /// If one of the parameters is out of allowable range the device will truncate the parameter to the proper
        /// value so parameters will always complete.  This method may not complete with the exact values
        /// requested.
        ///
        /// The allowable ranges are defined by Core Volume 6, Part B, 4.5.1 <see href="https://www.bluetooth.com/specifications/bluetooth-core-specification">6.B.4.5</see></p>
        /// Max Connection Interval: 7.5 - 4000.0ms
        /// Slave Latency: 0 - 499
        /// Supervision Timeout: 100 - 32000ms
        /// Also either Max Connection Interval = or >= (1+Slave Latency) * Max Connection Interval * 2.
        ///
        /// Additionally only a minimum interval of 30ms is allowed by the host.  Some controllers allow as low as 7.5ms.
        /// Be especially careful about latency - in order to accept a latency less than 0, the above formula must
        /// be satisified.  If latency is rejected a successful reconnection might not occur - keep latency at 0.
        /// </summary>
        /// <param name="minConnectionIntervalMu">The minimum connection interval.</param>
        /// <param name="maxConnectionIntervalMu">The maximum connection interval.</param>
        /// <param name="latency">The max connection interval.</param>
        /// <param name="supervisionTimeoutMu">The supervision timeout.</param>
        /// <param name="cancellationToken"></param>
        Task UpdateConnectionParametersMuAsync(ushort minConnectionIntervalMu, ushort maxConnectionIntervalMu, ushort latency, ushort supervisionTimeoutMu, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the connection parameters asynchronously.
        /// If one of the parameters is out of allowable range the device will truncate the parameter to the proper
        /// value so parameters will always complete.  This method may not complete with the exact values
        /// requested.
        ///
        /// The allowable ranges are defined by Core Volume 6, Part B, 4.5.1 <see href="https://www.bluetooth.com/specifications/bluetooth-core-specification">6.B.4.5</see></p>
        /// Max Connection Interval: 7.5 - 4000.0ms
        /// Slave Latency: 0 - 499
        /// Supervision Timeout: 100 - 32000ms
        /// Also either Max Connection Interval = or >= (1+Slave Latency) * Max Connection Interval * 2.
        ///
        /// Additionally only a minimum interval of 30ms is allowed by the host.  Some controllers allow as low as 7.5ms.
        /// Be especially careful about latency - in order to accept a latency less than 0, the above formula must
        /// be satisified.  If latency is rejected a successful reconnection might not occur - keep latency at 0.
        /// </summary>
        /// <param name="minConnectionIntervalMu">The minimum connection interval.</param>
        /// <param name="maxConnectionIntervalMu">The maximum connection interval.</param>
        /// <param name="latency">The max connection interval.</param>
        /// <param name="supervisionTimeoutMu">The supervision timeout.</param>
        /// <param name="minCeLengthMu"></param>
        /// <param name="maxCeLengthMu"></param>
        /// <param name="cancellationToken"></param>
        Task UpdateConnectionParametersMuAsync(ushort minConnectionIntervalMu, ushort maxConnectionIntervalMu, ushort latency, ushort supervisionTimeoutMu, ushort minCeLengthMu, ushort maxCeLengthMu, CancellationToken cancellationToken = default);

        //
        // GATT API
        // 

        /// <summary>
        /// Discover the database for the peripheral device.
        /// </summary>
        /// <returns>Task&lt;ServiceCollection&gt;.</returns>
        Task<ServiceCollection> DiscoverFullDatabaseAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover the Service asynchronously. A service can be found by its UUID.
        /// </summary>
        /// <param name="uuid">The service to be discovered.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task object.</returns>
        Task<IService> DiscoverServiceAsync(Uuid uuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover the Service asynchronously. A service can be found by its UUID integer value.
        /// </summary>
        /// <param name="uuid">The service to be discovered.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A GattService object.</returns>
        Task<IService> DiscoverServiceAsync(string uuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover all primary services from this device asynchronously.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>A list of services.</returns>
        Task<ServiceCollection> DiscoverPrimaryServicesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover a specific service from this device asynchronously. A service will be 'found' if it 'exists' on the remote device associated with this platform specific object.
        /// </summary>
        /// <param name="uuids">A list of service UUIDs.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A collection of services.</returns>
        Task<ServiceCollection> DiscoverServicesAsync(IEnumerable<Uuid> uuids, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover one or more services from this device asynchronously. A service will be 'found' if it 'exists' on the remote device
        /// associated with this platform specific object.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="uuids">A comma delimited list of service UUIDs. Each UUID must be UInt16 or UUID form.</param>
        /// <returns>A collection of services.</returns>
        Task<ServiceCollection> DiscoverServicesAsync(CancellationToken cancellationToken = default, params Uuid[] uuids);

        /// <summary>
        /// Discover the services from this device asynchronously. A service will be 'found' if it 'exists' on the remote device associated with this platform specific object.
        /// </summary>
        /// <param name="uuids">A collection of service UUIDs in string form (0xNNNN or XXXX-...-XXX)</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A collection of services.</returns>
        Task<ServiceCollection> DiscoverServicesAsync(IEnumerable<string> uuids, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover all included services on this device asynchronously. Documentation on included services can be found at <see href="https://www.bluetooth.com/specifications/bluetooth-core-specification">3.C.3</see>
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>A collection of included services on this peripheral.</returns>
        Task<ServiceCollection> FindAllIncludedServicesAsync(CancellationToken cancellationToken = default);


        /// <summary>
        /// Discover all characteristics owned by the given service asynchronously.
        /// </summary>
        /// <param name="service">The service to query for characteristics.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A collection of characteristics for this service.</returns>
        Task<CharacteristicsCollection> DiscoverAllCharacteristicsAsync(IService service, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover the characteristics using UUID(s) asynchronously.
        /// </summary>
        /// <param name="service">The service to query for characteristics.</param>
        /// <param name="uuid">The characteristic UUID to find.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A collection of characteristics for this service.</returns>
        Task<CharacteristicsCollection> DiscoverCharacteristicsUuidAsync(IService service, Uuid uuid, CancellationToken cancellationToken = default);


        /// <summary>
        /// Discover all descriptors owned by the given characteristic.
        /// </summary>
        /// <param name="characteristic">The characteristic to query with.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A collection of descriptors for the given characteristic.</returns>
        Task<DescriptorCollection> DiscoverAllDescriptorsAsync(ICharacteristic characteristic, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads a characteristic's value synchronously/asychronously.
        /// </summary>
        /// <returns>An array of bytes.</returns>
        /// <param name="characteristic">The characteristic to read.</param>
        /// <param name="cancellationToken"></param>
        Task<GattValue> ReadCharacteristicValueAsync(ICharacteristic characteristic, CancellationToken cancellationToken = default);

        /// <summary>
        /// Querys the characteristic handle by uuid range.  Executes the same as ReadCharacteristicValueAsync but builds
        /// the HandleDataList object it returns.
        /// </summary>
        /// <param name="startHandle"></param>
        /// <param name="endHandle"></param>
        /// <param name="uuid"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Task&lt;HandleDataList&gt;.</returns>
        Task<HandleDataList> ReadCharacteristicValueByUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid uuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads multiple characteristic values asynchronously.  Uses Core Spec 4.2 if available, otherwise performs
        /// a read by offset for each character, byte[0x0B].
        /// </summary>
        /// <param name="characteristics"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>A byte array containing the combined value</returns>
        Task<Byte[]> ReadMultipleCharacteristicValuesAsync(CancellationToken cancellationToken = default, params ICharacteristic[] characteristics);
        

        /// <summary>
        /// Reads multiple variable characteristic values asynchronously.  Uses Core Spec 4.2.  Since the offset is not known, 
        /// there will be three individual results based on the individual characteristic.
        /// </summary>
        /// <param name="characteristics"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>A byte array containing the combined value</returns>
        Task<ReadMultipleVariableResponse> ReadMultipleVariableCharacteristicValuesAsync(IEnumerable<ICharacteristic> characteristics, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads a descriptor's value asynchronously.
        /// </summary>
        /// <param name="descriptor">The descriptor to read.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Awaitable Task that returns an array of bytes.</returns>
        Task<GattValue> ReadDescriptorValueAsync(IDescriptor descriptor, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes a value to characteristic value asynchronously.  Does not expect a confirmation.  This method
        /// will throw an exception if the value exceeds the MTU size, minus 3.  The MTU size is set on the remote device
        /// and may be more or less than the default, which is 23.  Use Device.MaxMtuPayload to query
        /// the actual value.
        /// </summary>
        /// <param name="characteristic">The characteristic to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken"></param>
        Task WriteValueWithoutResponseAsync(ICharacteristic characteristic, Byte[] value, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes a value to characteristic value asynchronously.  Does not expect a confirmation.  This method
        /// will throw an exception if the value exceeds the MTU size, minus 3.  The MTU size is set on the remote device
        /// and may be more or less than the default, which is 23.  Use Device.MaxMtuPayload to query
        /// the actual value.
        /// </summary>
        /// <param name="descriptor">The characteristic to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken"></param>
        Task WriteValueWithoutResponseAsync(IDescriptor descriptor, Byte[] value, CancellationToken cancellationToken = default);


        /// <summary>
        /// Writes a value to characteristic value asynchronously.
        /// </summary>
        /// <param name="characteristic">The characteristic to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken"></param>
        Task WriteValueAsync(ICharacteristic characteristic, byte[] value, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes a value to characteristic value asynchronously, with an offset.
        /// Await Execute() will return true if the command succeeds, or raise an exception if it fails.
        /// </summary>
        /// <param name="characteristic">The characteristic to write to</param>
        /// <param name="offset">Write offset</param>
        /// <param name="value">The value to be written</param>
        /// <param name="cancellationToken"></param>
        Task WriteValueReliableAsync(ICharacteristic characteristic, ushort offset, byte[] value, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes a value synchronously to characteristic value with an offset.  Expect a response
        /// to confirm write.  Unlike regular WriteRequest, this command will write a payload larger
        /// than MTU minus 3, by waiting for each write response before proceeding with the next block.
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="offset">Write offset</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken"></param>
        Task WriteLongValueAsync(ICharacteristic characteristic, ushort offset, Byte[] value, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes a value synchronously to characteristic value with an offset.  Expect a response
        /// to confirm write.  Unlike regular WriteRequest, this command will write a payload larger
        /// than MTU minus 3, by waiting for each write response before proceeding with the next block.
        /// </summary>
        /// <param name="descriptor">The descriptor to read</param>
        /// <param name="offset">Write offset</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken"></param>
        Task WriteLongValueAsync(IDescriptor descriptor, ushort offset, Byte[] value, CancellationToken cancellationToken = default);


        /// <summary>
        /// Writes a value to characteristic value asynchronously.
        /// Await Execute() will return true if the command succeeds, or raise an exception if it fails.
        /// </summary>
        /// <param name="descriptor">The characteristic to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken"></param>
        Task WriteValueAsync(IDescriptor descriptor, byte[] value, CancellationToken cancellationToken = default);

        /// <summary>
        /// Enables/disables notifications for a characteristic.  Awaiting this method returns when the 
        /// request has completed.
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        Task EnableNotificationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken = default);

        /// <summary>
        /// Disables notifications for a characteristic.  Awaiting this method returns when the 
        /// request has completed.
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        Task DisableNotificationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken = default);

        /// <summary>
        /// Enables/disables indications for a characteristic.  Awataing this method returns when the 
        /// request has completed.
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        Task EnableIndicationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken = default);

        /// <summary>
        /// Disables indications for a characteristic.  Awaiting this method returns when the 
        /// request has completed.
        /// </summary>
        /// <param name="characteristic">The characteristic</param>
        /// <param name="cancellationToken"></param>
        Task DisableIndicationsAsync(ICharacteristic characteristic, CancellationToken cancellationToken = default);

        /// <summary>
        /// Forgets the services asynchronously.  The services are fetched on initial device connect.
        /// This allows refetching the device services.
        /// </summary>
        void ForgetServices();

        /// <summary>
        /// Restores the services previously cached with ICPD VirtualDevClient. This may be called before the connection is established
        /// to preload GATT services.
        /// </summary>
        /// <param name="cachedServices"></param>
        void RestoreServices(ServiceCollection cachedServices);

        /// <summary>
        /// Negotiates the MTU size to the maximum payload TX and RX can accomodate up to the device's max.
        /// </summary>
        /// <param name="mtuSize"></param>
        /// <param name="cancellationToken"></param>
        Task<int> NegotiateMTUAsync(ushort mtuSize = 512, CancellationToken cancellationToken = default);

        /// <summary>
        /// Clears all public event handlers.
        /// </summary>
        void ClearAllPublicHandlers();

        // Return a hash code
        int GetHashCode();

        /// <summary>
        /// Returns the current connection queue size
        /// </summary>
        /// <returns>System.Int32.</returns>
        int GetQueueSize();
    }

    /// <summary>
    /// Pairing, bonding and identity resolution for one device. Pairing prompts reach the caller
    /// through the events below, and the caller answers through the PasskeyConfirm, PasskeyEntry
    /// and PasskeyDisplay methods.
    /// </summary>
    public interface ISecurityManager
    {
        /// <summary>
        /// Raised when the peer asks for security. Per the PasskeyConfirm notes, the slave-side
        /// pairing method is reported in these event args.
        /// </summary>
        event AsyncEventHandler<SecurityRequestEventArgs>? OnSecurityRequest;

        /// <summary>
        /// Raised when the security manager protocol reports an error during pairing.
        /// </summary>
        event AsyncEventHandler<SmpErrorEventArgs>? OnSmpError;

        /// <summary>
        /// Raised when pairing needs a passkey typed in. The handler answers with PasskeyEntry.
        /// </summary>
        event AsyncEventHandler<PasskeyEntryEventArgs>? OnPasskeyEntry;

        /// <summary>
        /// Raised when pairing needs a passkey shown to the user. The handler answers with
        /// PasskeyDisplay.
        /// </summary>
        event AsyncEventHandler<PasskeyDisplayEventArgs>? OnPasskeyDisplay;

        /// <summary>
        /// Raised for numeric comparison. The handler answers with PasskeyConfirm, passing whether
        /// the values match.
        /// </summary>
        event AsyncEventHandler<PasskeyConfirmEventArgs>? OnPasskeyConfirm;

        /// <summary>
        /// Resolves the device against a list of known identities and returns an int result. When
        /// addToResolvingList is left at its default of true, the identity is also added to the
        /// resolving list.
        /// </summary>
        Task<int> ResolveDeviceIdentityAsync(DeviceIdentity[] deviceIdentityList, CancellationToken cancellationToken = default, bool addToResolvingList = true);

        /// <summary>
        /// Single-identity form of the list overload above, with the same addToResolvingList
        /// default.
        /// </summary>
        Task<int> ResolveDeviceIdentityAsync(DeviceIdentity deviceIdentity, CancellationToken cancellationToken = default, bool addToResolvingList = true);

        /// <summary>
        /// Runs pairing and bonding and returns the resulting identity. The privacy mode defaults
        /// to device privacy. Per the Address docs, bonding can change the device address unless
        /// bonding address changes are disabled on the ICPDevice.
        /// </summary>
        Task<DeviceIdentity> PerformBondingAsync(LePrivacyMode privacyMode = LePrivacyMode.DevicePrivacyMode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Re-establishes security from an existing bond. Per the property docs below, it also
        /// writes the client supported features and the database hash.
        /// </summary>
        Task RestoreBondAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Drops the identity held for this device.
        /// </summary>
        void ClearIdentity();

        /// <summary>
        /// Sets or reads the ClientSupportFeatures flags.  Inside RestoreBond the security manager will write these flags.
        /// </summary>
        public ClientSupportedFeaturesOptions ClientSupportedFeatures { get; set; }

        /// <summary>
        /// Sets or reads the DatabaseHash check.  Inside RestoreBond the security manager will write the new hash value.
        /// </summary>
        public bool ServiceChangedSubscription { get; set; }

        /// <summary>
        /// Sets or reads the DatabaseHash check.  Inside RestoreBond the security manager will write the new hash value.
        /// </summary>
        public DatabaseHash DatabaseHash { get; set; }

        /// <summary>
        /// Identity (address and keys) produced by bonding or restored into this manager.
        /// </summary>
        DeviceIdentity DeviceIdentity { get; }
        
        /// <summary>
        /// True when an identity for the device is held, which is not the same as currently bonded
        /// or encrypted.
        /// </summary>
        bool IsKnown { get; }
        
        /// <summary>
        /// True when bonding keys exist for the device.
        /// </summary>
        bool IsBonded { get; }
        
        /// <summary>
        /// True when the current link is encrypted.
        /// </summary>
        bool IsEncrypted { get; }

        /// <summary>
        /// True when the current keys came from an authenticated (MITM-protected) pairing.
        /// </summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// Flags this side advertises during pairing. See SecurityCapabilities.
        /// </summary>
        SecurityCapabilities Capabilities { get; }

        /// <summary>
        /// Negotiated encryption key size.
        /// </summary>
        int KeySize { get; }

        /// <summary>
        /// Switches the security manager debug mode on or off.
        /// </summary>
        bool IsInDebugMode { get; set; }

        /// <summary>
        /// Shouldn't write directly to the SecurityTestSettings properties during a connection.  If bonding slave-side, the Security Manager
        /// settings need to be set pre-connect.
        /// </summary>
        SecurityTestSettings SecurityTestSettings { get; }

        /// <summary>
        /// This sets the SMP client/server to secure colunections only, and map to the SecurityTestSettings.ForceSecureConnections flag.
        /// The option can be used if pairing with single-mode devices, where the host has to signal the slave to use Security Connections.
        /// If disabled, legacy only mode is used.  If disabled, pairing mode is resolved using the SC bit in the pairing options.
        /// Disabling will also set the SecurityTestSettings to Basic mode.
        /// </summary>
        bool UseSecureConnections { get; set; }

        /// <summary>
        /// Queue an input passkey to bonding process.  This method is called inside the PasskeyEntry Event to respond to an external
        /// passkey entry request.  This just queues the response to the internal Task that received the request this method enqueues to the
        /// stuff to the blocking collection for.  When PeformBondingAsync is called, slave-side method pairing is
        /// returned in the SecurityRequestEventArgs event.  If the pairing method is one of the PasskeyEntry or NumericComparison modes,
        /// the OnPasskeyEntry or OnPasskeyConfirm events are called respectively in the pairing process.  The response dialog must invoke
        /// PasskeyEntry or PasskeyConfirm.
        /// </summary>
        /// <param name="match"></param>
        /// <returns></returns>
        bool PasskeyConfirm(bool match);

        /// <summary>
        /// See <see cref="PasskeyConfirm"/> for details.
        /// </summary>
        bool PasskeyEntry(int passkey);

        /// <summary>
        /// Only used in Phy.Py.1M+Phy.Py.2M is used.  This allows the Master to pair without passkey entry or comparison during the pairing process.
        /// </summary>
        bool PasskeyDisplay(int passkey);
    }

    /// <summary>
    /// Lets internal code read connection state without depending on the whole device contract.
    /// </summary>
    internal interface IConnectionStatus
    {
        /// <summary>
        /// Explicit public modifier on an interface member, which requires C# 8 or later.
        /// </summary>
        public bool IsConnected { get; }
    }

    /// <summary>
    /// Flags combined into SecurityCapabilities. Each value is one bit, so they can be OR'd
    /// together.
    /// </summary>
    [Flags]
    public enum SecurityCapabilities
    {
        /// <summary>
        /// No pairing capability bits set.
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Asks for keys to be stored (bonding), not just a session key.
        /// </summary>
        RequestBonding = 0x01,

        /// <summary>
        /// Asks for man-in-the-middle protection, which implies a passkey or comparison step.
        /// </summary>
        RequestMitm = 0x02,

        /// <summary>
        /// Asks for LE Secure Connections pairing.
        /// </summary>
        RequestLeSecurePairing = 0x04,

        /// <summary>
        /// Asks for keypress notifications during passkey entry.
        /// </summary>
        RequestKeypress = 0x08,
    }

    /// <summary>
    /// Synchronous callback form for notification delivery, beside the async OnNotification event.
    /// </summary>
    public delegate void NotificationCallback(NotificationEventArgs notificationEventArgs);

    /// <summary>
    /// Synchronous callback form for indication delivery, beside the async OnIndication event.
    /// </summary>
    public delegate void IndicationCallback(IndicationEventArgs indicationEventArgs);

    /// <summary>
    /// Pairing protocol in use. None means no pairing has taken place.
    /// </summary>
    public enum PairingMethod
    {
        /// <summary>
        /// No pairing has taken place.
        /// </summary>
        None,

        /// <summary>
        /// Pre-Secure-Connections pairing.
        /// </summary>
        Legacy,
        
        /// <summary>
        /// LE Secure Connections pairing.
        /// </summary>
        SecureConnections,
    }

    /// <summary>
    /// Which side started an MTU change. Carried with MTU change events.
    /// </summary>
    public enum MtuSizeChangeOrigin
    {
        /// <summary>
        /// Change started by this side.
        /// </summary>
        Master,

        /// <summary>
        /// Change started by the peripheral.
        /// </summary>
        Slave,
    }

    /// <summary>
    /// Stage at which a connect attempt failed.
    /// </summary>
    public enum ConnectFailPhase
    {
        /// <summary>
        /// The attempt did not fail.
        /// </summary>
        NotFailed,

        /// <summary>
        /// Failed while establishing the link.
        /// </summary>
        ConnectPhase,

        /// <summary>
        /// Failed after the link was up, while the connection was being validated.
        /// </summary>
        ValidateConnectionPhase,
    }

    /// <summary>
    /// Why the USB-attached adapter went away.
    /// </summary>
    public enum UsbDisconnectReason
    {
        /// <summary>
        /// The device left the bus.
        /// </summary>
        BusDisconnect,

        /// <summary>
        /// The host power-saving mode removed the device.
        /// </summary>
        PowerSaveMode,
    }

    /// <summary>
    /// Represents DeviceIdentity blob version being read/written
    /// </summary>
    public enum DeviceIdentityBlobVersion : byte
    {
        /// <summary>
        /// Base on rev0-11
        /// </summary>
        Version4 = 0x04,

        /// <summary>
        /// Since 1.0.3
        /// </summary>
        Version5 = 0x05,
    }

    /// <summary>
    /// Represents options container for field presence in DeviceIdentity blob.
    /// </summary>
    [Flags]
    public enum DiContentFlags : ushort
    {
        /// <summary>
        /// No fields present. A blob with only this flag carries nothing but the header.
        /// </summary>
        None = 0,

        /// <summary>
        /// Each flag marks one optional field present in the DeviceIdentity blob. Readers must test
        /// the flag before reading the field.
        /// </summary>
        HasAddress = 0x01,

        /// <summary>
        /// Identity resolving key present.
        /// </summary>
        HasIrk = 0x02,

        /// <summary>
        /// Long term key present.
        /// </summary>
        HasLtk = 0x04,

        /// <summary>
        /// Signature key present.
        /// </summary>
        HasCsrk = 0x08,

        /// <summary>
        /// Rand and EDIV values present, as used with legacy pairing keys.
        /// </summary>
        HasRandAndEdiv = 0x10,

        /// <summary>
        /// Marks the stored keys as from authenticated pairing. This is a property flag, not a
        /// field.
        /// </summary>
        Authenticated = 0x20,

        /// <summary>
        /// Marks the keys as from Secure Connections pairing. This is a property flag, not a field.
        /// </summary>
        SecureConnections = 0x40,

        /// <summary>
        /// Records a Service Changed subscription state.
        /// </summary>
        ServiceChangedSubscription = 0x80,

        /// <summary>
        /// Database hash present. This is the only flag above 0xFF, which is why the enum is backed
        /// by ushort rather than byte.
        /// </summary>
        HasDatabaseHash = 0x100,

        /// <summary>
        /// All defined bits, which comes to 0x1FF. Any new flag must be added here too or All will
        /// not include it.
        /// </summary>
        All = HasAddress | HasIrk | HasLtk | HasCsrk | HasRandAndEdiv | Authenticated | SecureConnections | ServiceChangedSubscription | HasDatabaseHash
    }

    /// <summary>
    /// Decoded advertising data for a device.
    /// </summary>
    public interface IAdData
    {
        /// <summary>
        /// Data types that were decoded from the advertising payload.
        /// </summary>
        DecodedDataTypes DataTypes { get; }


    }
}
