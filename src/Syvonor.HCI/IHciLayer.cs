using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.HCI.Manager;
using Syvonor.HCI.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LeScan;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.CPD;
using Syvonor.Core.Device;
using Syvonor.HCI.Events;
using Syvonor.Logging;

namespace Syvonor.HCI
{
    /// <summary>
    /// Host-side contract for the controller link: connections, scanning, address lists and
    /// privacy, radio tests, time-slot scheduling and custom commands. Most commands return the
    /// controller's response, so a status inside the response can still report failure.
    /// </summary>
    public interface IHciLayer
    {
        /// <summary>
        /// The event is raised when a connection is removed
        /// </summary>
        event AsyncEventHandler<ConnectionRemovedEventArgs> OnConnectionRemoved;
        /// <summary>
        /// Event is fired when AM_RESET command is issued, all connections are reset.
        /// </summary>
        event AsyncEventHandler OnResetAllConnections;

        /// <summary>
        /// Incoming events and command responses are only handled while this is true, so awaited
        /// commands cannot complete before StartReader has been called.
        /// </summary>
        bool IsReaderRunning { get; }

        /// <summary>
        /// Boolean indicating if a pending connect (start connecting) is in progress
        /// </summary>
        bool ConnectInProgress { get; }

        /// <summary>
        /// The default is 27
        /// </summary>
        int AclDataPacketLength { get; }
        /// <summary>
        /// Together with AclDataPacketLength this gives the controller's ACL buffer pool, for
        /// example 27 bytes by 8 packets, which bounds outgoing data in flight.
        /// </summary>
        int AclTotalDataPackets { get; }

        /// <summary>
        /// True if LE scan is running.
        /// </summary>
        bool ScanIsRunning { get; }

        /// <summary>
        /// True if address resolution is enabled.
        /// </summary>
        bool AddressResolutionEnabled { get; }

        /// <summary>
        /// Access to the raw event stream for consumers that need events not surfaced through the
        /// typed events above.
        /// </summary>
        IHciEvents HciEvents { get; }

        /// <summary>
        /// The number of currently open connections.
        /// </summary>
        int NumberOfOpenConnections { get; }

        /// <summary>
        /// Connection strict scheduling; it has a setter so it can be replaced, while InitializeCSS
        /// sets it up from slot and priority limits.
        /// </summary>
        IConnectionStrictScheduling CSS { get; set; }

        /// <summary>
        /// Returns true if the connectionHandle is known to us.
        /// </summary>
        bool IsKnownConnectionHandle(ConnectionHandle connectionHandle);

        /// <summary>
        /// Starts the background reader task.  The background task started handles incoming events and responses.
        /// </summary>
        /// <remarks>The StartReader() must be called.</remarks>
        void StartReader();

        /// <summary>
        /// Issues a stop request for the background reader.
        /// </summary>
        /// <remarks>The background task was started by calling StartReader().</remarks>
        /// <returns>True if reader stopped successfully.</returns>
        bool StopReader();

        /// <summary>
        /// Gets the connection object for a given connection handle.
        /// </summary>
        /// <param name="connectionHandle">The connection handle.</param>
        /// <returns>IConnection object for the given connection handle.</returns>
        IConnection GetConnection(ConnectionHandle connectionHandle);

        /// <summary>
        /// Gets the connection object for a given connection handle.
        /// </summary>
        /// <param name="connectionHandle">The connection handle.</param>
        /// <returns>IConnection object for the given connection handle, or null if doesn't exists.</returns>
        IConnection TryGetConnection(ConnectionHandle connectionHandle);

        /// <summary>
        /// Initializes this device.
        /// </summary>
        /// <returns>True if the initialization was successful.</returns>
        Task<bool> InitializeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Starts connecting.
        /// </summary>
        /// <param name="parameters"> Connection parameters</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<CreateConnectionResponse> LeExtendedCreateConnectionAsync(CreateConnectionParameters parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Updates the connection parameters.
        /// </summary>
        /// <param name="connectionHandle">The connection handle.</param>
        /// <param name="connIntervalMin">Minimum Connection Interval</param>
        /// <param name="connIntervalMax">Maximum Connection Interval</param>
        /// <param name="connLatency">Connection Slave Latency</param>
        /// <param name="supervisionTimeout">Connection Supervision Timeout</param>
        /// <param name="minCeLength">Min Connection Event Length</param>
        /// <param name="maxCeLength">Max Connection Event Length</param>
        /// <returns>LeConnectionUpdateResponse </returns>
        Task<LeConnectionUpdateResponse> LeConnectionUpdateAsync(ConnectionHandle connectionHandle, ushort connIntervalMin, ushort connIntervalMax, ushort connLatency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength, CancellationToken cancellationToken);

        /// <summary>
        /// Issues a disconnect.  Disconnect events/complete will be received.
        /// </summary>
        /// <param name="connectionHandle">The connection handle.</param>
        /// <param name="reason">The reason to disconnect, should be 0x03 or 0x16</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DisconnectionResponse> DisconnectAsync(ConnectionHandle connectionHandle, HciErrorCode reason, CancellationToken cancellationToken);

        /// <summary>
        /// Allow to cancel an ongoing pending transaction, in this case connect 
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task CancelPendingConnectAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Resets the Bluetooth controller on the CALRILOR10 nRF demo board  
        /// </summary>
        Task<HciStatusResponse> ResetAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Allow to set scan parameters
        /// </summary>
        /// <param name="parms"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeSetExtendedScanParametersAsync(LeExtendedScanParameters parms, CancellationToken cancellationToken);

        /// <summary>
        /// This command is used to start scanning. The LE_Set_Scan_Parameters command shall be used to set the
        /// active scanning parameters.
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="filterDuplicates"></param>
        /// <param name="duration"></param>
        /// <param name="period"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeSetExtendedScanEnableAsync(bool enable, LeExtendedFilterDuplicates filterDuplicates, ushort duration, ushort period, CancellationToken cancellationToken);

        /// <summary>
        /// This command tells the Controller to start a test where the Controller generates test reference packets at a fixed interval. The test packets are
        /// transmitted using the LE 1M uncoded PHY at a fixed power level
        /// </summary>
        /// <param name="txChannel">Frequency = 2402 + ""k"" MHz, where ""k"" = 0 .. 39</param>
        /// <param name="lengthOfTestData">only 0x25 supported</param>    
        /// <param name="packetPayload">Type of packet payload</param>
        /// <seealso cref="PacketPayload"/>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeTransmitterTestAsync(byte txChannel, byte lengthOfTestData, PacketPayload packetPayload, CancellationToken cancellationToken);


        /// <summary>
        /// This command tells the Controller to start a receiver test where the Controller receives test reference packets at a fixed interval.
        /// The received packets are not required to be checked for their payload content.
        /// </summary>
        /// <param name="rxChannel">Frequency = 2402 + ""k"" MHz, where ""k"" = 0 .. 39</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeReceiverTestAsync(byte rxChannel, CancellationToken cancellationToken);

        /// <summary>
        /// Writes the set of White List addresses into the database
        /// </summary>
        /// <param name="addresses"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<BleStatusResponse> SetWhiteListAsync(IEnumerable<Address> addresses, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes all entries from the White List
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeClearWhiteListAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Adds one or more entries to the White List
        /// </summary>
        /// <param name="address">Public or Random (static) Device Address</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeAddDeviceToWhiteListAsync(Address address, CancellationToken cancellationToken);

        /// <summary>
        /// Removes one or more entries to the White List
        /// </summary>
        /// <param name="address">Public or Random (static) Device Address</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeRemoveDeviceFromWhiteListAsync(Address address, CancellationToken cancellationToken);

        /// <summary>
        /// Reads the total number of WhiteList entries that can be stored in the whiteList of the Controller
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>Total Number of WhiteList entries (16)</returns>
        Task<LeReadWhiteListSizeResponse> LeReadWhiteListSizeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Reads the default value for the maximum transmission packet size and maximum packet transmission time.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadDefaultDataLengthResponse> LeReadDefaultDataLengthAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Allows the Host to specify its preferred values for the maximum transmission packet size and maximum packet transmission time for all
        /// new connections. This command may be issued at any time.
        /// </summary>
        /// <param name="suggestedMaxTxOctets"></param>
        /// <param name="suggestedMaxTxTime"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeWriteDefaultDataLengthAsync(ushort suggestedMaxTxOctets, ushort suggestedMaxTxTime, CancellationToken cancellationToken);

        /// <summary>
        /// Removes all entries from the resolving list.
        /// This command can be used anytime except when LE_Set_Address_Resolution_Enable is set to 1 (address resolution is enabled in the Controller)
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeClearResolvingListAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Enables resolution of Resolvable Private Addresses in the Controller.
        /// This causes the Controller to use the resolving list whenever the Controller receives a local or peer Resolvable Private Address
        /// when performing HCI commands and events
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeSetAddressResolutionEnableAsync(bool enable, CancellationToken cancellationToken);

        /// <summary>
        /// Adds one device to the list of address translations used to resolve Resolvable Private Addresses in the Controller.
        /// No duplicate Peer Identity Addresses or Local Identity Addresses are allowed in the resolving list
        /// This command can be used at any time except when address resolution is enabled.
        /// </summary>
        /// <param name="peerIdentityAddress"></param>
        /// <param name="peerIrk">Peer IRK, should be 16 bytes</param>
        /// <param name="localIrk">Local IRK, should be 16 bytes</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeAddDeviceToResolvingListAsync(Address peerIdentityAddress, byte[] peerIrk, byte[] localIrk, CancellationToken cancellationToken);

        /// <summary>
        /// Removes one device from the resolving list used to resolve Resolvable Private Addresses in the Controller.
        /// This command can be used at any time except when address resolution is enabled.
        /// </summary>
        /// <param name="peerIdentityAddress">Public or randow address</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeRemoveDeviceFromResolvingListAsync(Address peerIdentityAddress, CancellationToken cancellationToken);

        /// <summary>
        /// Gets Resolvable Private Address being use by the peer device.  
        /// </summary>
        /// <param name="peerIdentityAddress"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadPeerResolvableAddressResponse> LeReadPeerResolvableAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken);

        /// <summary>
        /// Get Resolvable Private Address being by the local device when using the identity address 
        /// </summary>
        /// <param name="peerIdentityAddress">The peerIdentityAddress</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadLocalResolvableAddressResponse> LeReadLocalResolvableAddressAsync(Address peerIdentityAddress, CancellationToken cancellationToken);

        /// <summary>
        /// Reads the total number of resolving list entries that can be stored in the resolving list of Controller
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadResolvingListSizeResponse> LeReadResolvingListSizeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Ask for the Bluetooth controller static address
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ReadStaticAddressResponse> ReadStaticAddressAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Allow to set the power level for the HCI events (all events but Vendor ones)
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        Task<SetTxPowerLevelResponse> SetTxPowerLevelAsync(TxPowerLeveldBm level, CancellationToken cancellationToken);

        /// <summary>
        /// Sets up the host-side slot scheduler only. ConfigureCSSAsync and EnableCSSAsync are what
        /// send the matching settings to the controller, so the slot values passed here and there
        /// should agree.
        /// </summary>
        void InitializeCSS(uint slotPeriodUs,
                           uint numberOfSlots,
                           ushort maxNumberOfHighPriorityConnections,
                           ushort maxNumberOfLowPriorityConnections,
                           IDataLoadBalancer loadBalancer);

        /// <summary>
        /// Sends the slot period in microseconds and the slot count to the controller. For example,
        /// 4 slots of 10000 us make a 40 ms cycle.
        /// </summary>
        Task<HciStatusResponse> ConfigureCSSAsync(uint slotPeriodUs, uint numberOfSlots, CancellationToken cancellationToken);

        /// <summary>
        /// Switches slot scheduling on or off in the controller; whether the slots must be
        /// configured first is decided by the controller.
        /// </summary>
        Task<HciStatusResponse> EnableCSSAsync(bool enable, CancellationToken cancellationToken);

        ///<summary> 
        /// Instructs the controller to switch to the desired slot the next time the controller is idle
        ///</summary>
        ///<param name="nextSlotIndex"></param>
        Task<HciStatusResponse> SetNextSlotCSSAsync(ushort nextSlotIndex, CancellationToken cancellationToken);

        /// <summary>
        /// Moves one connection to another slot. The result arrives as a slot change response, and
        /// slot changes are also reported through the vendor slot changed event.
        /// </summary>
        Task<CssSlotChangeResponse> SetConnectionSlotCSSAsync(ConnectionHandle connectionHandle, ushort slotIndex, CancellationToken cancellationToken);

        /// <summary>
        /// Queries which slot the controller currently assigns to the connection.
        /// </summary>
        Task<CssReadConnectionSlotResponse> ReadConnectionSlotCSSAsync(
            ConnectionHandle connectionHandle, 
            CancellationToken cancellationToken);

        /// <summary>
        /// This command is used to set the Data Length parameters
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <param name="txOctets">0 to 0xFB</param>
        /// <param name="txTime"> 0x0148 to 0x4290</param>
        /// <param name="rxOctets">0 to 0xFB</param>
        /// <param name="rxTime"> 0x0148 to 0x4290</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeSetDataLengthResponse> SetDataLengthVSAsync(ConnectionHandle connectionHandle,
                                                          ushort txOctets, 
                                                          ushort txTime, 
                                                          ushort rxOctets, 
                                                          ushort rxTime,
                                                          CancellationToken cancellationToken);
        /// <summary>
        /// Vendor command that selects the radio antenna.
        /// </summary>
        Task<HciStatusResponse> SetAntennaAsync(Antenna antenna, CancellationToken cancellationToken);
        /// <summary>
        /// Vendor scan configuration, separate from the standard extended scan parameters.
        /// </summary>
        Task<HciStatusResponse> SetVSScanCfgAsync(ScanMode mode, CancellationToken cancellationToken);

        /// <summary>
        /// This command is used to set the local identity resolving key IRK
        /// </summary>
        /// <param name="own_addr_type">For IRK use only PUBLIC or RANDOM_STATIC</param>
        /// <param name="localIrk">16 bytes</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> SetVSSLocalIRK(AddressType own_addr_type, byte[] localIrk, CancellationToken cancellationToken);
        /// <summary>
        /// The remote answer arrives later as an event; the internal overload accepts an explicit
        /// wait timeout.
        /// </summary>
        Task<ReadRemoteVersionInfoResponse> ReadRemoteVersionInfoAsync(ConnectionHandle connectionHandle, CancellationToken cancellationToken);
        /// <summary>
        /// Method name and response type name differ as they stand; both refer to the peer's used
        /// LE features.
        /// </summary>
        Task<LeReadRemoteUserFeaturesResponse> LeReadRemoteUsedFeaturesAsync(ConnectionHandle connectionHandle, CancellationToken cancellationToken);

        /// <summary>
        /// Reads the supported LE_HCI_ACL_Data_Packet_Length
        /// </summary> 
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadBufferSizeResponse> LeReadBufferSizeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Used by the Host to set the LE Random Address.
        /// SoftDevice shall return a Command Complete event with the command opcode flag set and an Error code of 0x1F
        /// </summary>
        /// <param name="randomAddress">Random Address</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeSetRandomAddressAsync(Address randomAddress, CancellationToken cancellationToken);

        /// <summary>
        /// Read IEEE address (public address) of the local Bluetooth device
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ReadBDAddrResponse> ReadBluetoothControllerAddressAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Reads the HCI version of the controller
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ReadLocalVersionInfoResponse> ReadLocalVersionInfoAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Reads the LE features
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadLocalSupportedFeaturesResponse> LeReadLocalSupportedFeaturesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Reads the supported features
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ReadLocalSupportedFeaturesResponse> ReadLocalSupportedFeaturesAsync(CancellationToken cancellationToken);


        /// <summary>
        /// This command reads the states and state combinations that the link layer supports
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadSupportedStatesResponse> LeReadSupportedStatesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of supported commands
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ReadLocalSupportedCommandsResponse> ReadLocalSupportedCommandsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The command allows the Host to specify a channel classification based on its 
        /// "local information" about channels. The interpretation of channel classifications 
        /// depends upon the link layer state limitations described in Section 2.3.6 in Volume 1, Part B [1]
        /// </summary>
        /// <param name="channelMap">
        /// Channel map.
        /// </param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeSetHostChannelClassificationAsync(byte[] channelMap, CancellationToken cancellationToken);

        /// <summary>
        /// This command is used to control which classic events are generated by the HCI for the Host.
        /// Currently not functional for SoftDevice
        /// </summary>
        /// <param name="eventMask"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> SetEventMaskAsync(EventMasks eventMask, CancellationToken cancellationToken);

        /// <summary>
        /// This command is used to control which LE events are generated by the HCI for the Host.
        /// </summary>
        /// <param name="leEventMask"></param>
        /// <returns></returns>
        /// <remarks>
        /// if all Masked set to 1 all the HCI events will be received.
        /// </remarks>
        Task<HciStatusResponse> LeSetEventMaskAsync(LeEventMasks leEventMask, CancellationToken cancellationToken);

        /// <summary>
        /// This command gets the transmitter PHY and receiver PHY of the connection.
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<LeReadPhyResponse> LeReadPhyAsync(ConnectionHandle connectionHandle, CancellationToken cancellationToken);

        /// <summary>
        /// The LE_Set_Default_PHY command is used to indicate the Controller's preferred values for the transmitter PHY and 
        /// receiver PHY properties to be used for all subsequent connections. 
        /// This command may be issued at any time, 
        /// however the preferred values need to be re-written whenever a power cycle occurs
        /// </summary>
        /// <param name="allPhys"></param>
        /// <param name="txPhys"></param>
        /// <param name="rxPhys"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<HciStatusResponse> LeSetDefaultPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken);


        /// <summary>
        /// This command may be used by either the Central or Peripheral Host during any connection to change the transmitter PHY and 
        /// receiver PHY that are currently being used. 
        /// This also allows asymmetric data flow with different PHYs no matter what is its initiator or acceptor role.
        /// 
        /// Beacuse of multiple 16 slots PHY change requires up to 16 slots to complete
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <param name="allPhys"></param>
        /// <param name="txPhys"></param>
        /// <param name="rxPhys"></param>
        /// <param name="phyOptions"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <remarks>If required the Link Layer shall raise a LE_PHY_Update_Complete event when the PHYs for the connection have changed. </remarks>
        Task<LeSetPhyResponse> LeSetPhyAsync(ConnectionHandle connectionHandle, LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, 
                CancellationToken cancellationToken, LePhyOptions phyOptions = LePhyOptions.NoPreference);

        /// <summary>
        /// This command sets the privacy mode for a given peer device
        /// </summary>
        /// <param name="peerIdentityAddress"></param>
        /// <param name="privacyMode"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <remarks>This command may only be used when address resolution and privacy features are supported.</remarks>
        Task<HciStatusResponse> LeSetPrivacyModeAsync(Address peerIdentityAddress, LePrivacyMode privacyMode, CancellationToken cancellationToken);

        /// <summary>
        /// Used to send LE connection parameter Update request
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <param name="intMin"></param>
        /// <param name="intMax"></param>
        /// <param name="latency"></param>
        /// <param name="timeout"></param>
        /// <param name="minCeLength"></param>
        /// <param name="maxCeLength"></param>
        /// <param name="cancellationToken"></param>
        /// <remarks>Only valid When the local device is master</remarks>
        Task<HciStatusResponse> LeRemoteConnectionParameterRequestReplyAsync(ConnectionHandle connectionHandle, ushort intMin, ushort intMax, ushort latency, ushort timeout, ushort minCeLength, ushort maxCeLength, CancellationToken cancellationToken);

        /// <summary>
        /// Used to send LE connection parameter Update request
        /// </summary>
        /// <param name="connectionHandle"></param>
        /// <param name="cancellationToken"></param>
        /// <remarks>Only valid When the local device is master</remarks>
        Task<HciStatusResponse> LeRemoteConnectionParameterRequestNegativeReplyAsync(ConnectionHandle connectionHandle, CancellationToken cancellationToken);

        /// <summary>
        /// A null pattern for one side leaves that side out of the request.
        /// </summary>
        Task SetLedPatternAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken);

        /// <summary>
        /// Return the registered command opcode or opcode with value of 0.
        /// </summary>
        /// <param name="opcodeValue"></param>
        CommandOpcode GetRegisteredOpcode(ushort opcodeValue);


        /// <summary>
        /// Associate a custom HCI command with a specific parser 
        /// </summary>
        /// <param name="opcode">The custom command opcode.</param>
        /// <param name="commandCompleteHandler">Command completion handler</param>
        void RegisterCustomHciCommand(CommandOpcode opcode, CreateFromDataHandler commandCompleteHandler);

        /// <summary>
        /// Removes a previously added custom HCI command
        /// </summary>
        /// <param name="opcode"></param>
        bool RemoveCustomHciCommand(CommandOpcode opcode);

        /// <summary>
        /// Removes previously added custom HCI commands.
        /// </summary>
        /// <param name="opcodes">Values to remove.</param>
        void RemoveCustomHciCommands(params CommandOpcode[] opcodes);

        /// <summary>
        /// Is HCI command registered with JALVIVIK?
        /// </summary>
        bool IsHciCommandRegistered(CommandOpcode opcode);

        /// <summary>
        /// Send an HCI command and wait for the command to finish.
        /// </summary>
        /// <typeparam name="T">The response type</typeparam>
        /// <param name="commandOpcode">The command to send</param>
        /// <param name="data">Command parameter data</param>
        /// <param name="timeout">Command timeout</param>
        /// <returns>SendResult with valid response should be available if the command succeeded, otherwise the returned task will be not completed and will eventually time out.</returns>
        Task<SendResult<T>> SendHciCommandAsync<T>(CommandOpcode commandOpcode, byte[] data, 
                                                   CancellationToken cancellationToken, TimeSpan? timeout = null, string extraInfo = null) where T : CommandResponseBase;

        /// <summary>
        /// Registers an expected second response for an opcode and connection before the command is
        /// sent, so a reply that arrives early is not lost.
        /// </summary>
        PendingCommand PrepareSecondaryResponse(CommandOpcode commandOpcode, int connectionHandleValue);
        /// <summary>
        /// The connection handle value ties the pending command to one connection, so it can be
        /// cancelled when that connection goes away.
        /// </summary>
        Task<SendResult<T>> SendHciCommandAsync<T>(CommandOpcode commandOpcode, byte[] data, int connectionHandleValue, 
                                                   CancellationToken cancellationToken, TimeSpan? timeout = null) where T : CommandResponseBase;

        /// <summary>
        /// Marks the connection whose LE start encryption status belongs to it, so the event
        /// manager can attribute that status; call the reset once it has been handled.
        /// </summary>
        void SetLeStartEncryptionConnectionHandle(ConnectionHandle connectionHandle);
        /// <summary>
        /// Clears the handle set by SetLeStartEncryptionConnectionHandle.
        /// </summary>
        void ResetLeStartEncryptionConnectionHandle();
    }
}
