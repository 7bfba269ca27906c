using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.HCI.Manager.Event
{
	/// <summary>
	/// Responsible for processing all HCI events received from the BLE device and dispatching them to appropriate event handlers
	/// </summary>
	public interface IHciEventSender
	{
		/// <summary>
		/// Whether to call the extended advertising reports (BT 5.0) or standard advertisement reports (BT < 5.0) events
		/// </summary>
		bool OnExtendedAdvertisingReportsReceivedEventEnabled { get; }

		/// <summary>
		/// To be called when a Disconnect Event has been received
		/// </summary>
		/// <param name="connectionHandle">connectionHandle</param>
		/// <param name="reason">Disconnection reason</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnDisconnectReceivedAsync(ConnectionHandle connectionHandle, HciErrorCode reason, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when a Scan Timeout Event has been received
		/// </summary>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnScanTimeoutReceivedAsync(IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when a Connection Update Event has been received
		/// </summary>
		/// <param name="connectionHandle">connectionHandle</param>
		/// <param name="conInterval">New Connection Interval</param>
		/// <param name="conLatency">Connection Latency</param>
		/// <param name="supervisionTimeout">Supervision Timeout</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnConnectionUpdateReceivedAsync(ConnectionHandle connectionHandle, ushort conInterval, ushort conLatency, ushort supervisionTimeout, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when a LE Extended Advertising Reports Event has been received
		/// </summary>
		/// <param name="reports">Sequence of extended advertising reports to send</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnExtendedAdvertisingReportsReceivedAsync(IEnumerable<LeExtendedAdvertisingReport> reports, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when a Hardware Error Event has been received
		/// </summary>
		/// <param name="hardwareErrorCode">hardwareErrorCode</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnHardwareErrorEventReceivedAsync(byte hardwareErrorCode, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when a Data Buffer Overflow event has been received
		/// </summary>
		/// <param name="linkType">linkType</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnDataBufferOverflowEventReceivedAsync(LinkType linkType, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when a Data Echo event has been received (Data Echo is unique to Silicon Laboratories)
		/// </summary>
		/// <param name="data">data</param>
		/// <param name="dataPacketSequenceNr">Sequence number of each output packet to let the host know which output packet the data has been forwarded</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnDataEchoEventReceivedAsync(byte[] data, long dataPacketSequenceNr, IncomingPacketInfo packetInfo,  CancellationToken cancellationToken);

		/// <summary>
		/// To be called when a LE Data Length Change event has been received
		/// </summary>
		/// <param name="connectionHandle">connectionHandle</param>
		/// <param name="maxTxOctets">maxTxOctets</param>
		/// <param name="maxTxTime">maxTxTime</param>
		/// <param name="maxRxOctets">maxRxOctets</param>
		/// <param name="maxRxTime">maxRxTime</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnLeDataLengthChangeEventReceivedAsync(ConnectionHandle connectionHandle, int maxTxOctets, int maxTxTime, int maxRxOctets, int maxRxTime, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when an Encryption Changed event has been received
		/// </summary>
		/// <param name="connectionHandle">connectionHandle</param>
		/// <param name="statusCode">statusCode</param>
		/// <param name="encryptionStatus">encryptionStatus</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnEncryptionChangedReceivedAsync(ConnectionHandle connectionHandle, HciErrorCode statusCode, EncryptionStatus encryptionStatus, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when an Encryption Key Refresh Complete event has been received
		/// </summary>
		/// <param name="connectionHandle">connectionHandle</param>
		/// <param name="statusCode">statusCode</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnEncryptionKeyRefreshCompleteReceivedAsync(ConnectionHandle connectionHandle, HciErrorCode statusCode, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when an Authenticated Payload Timeout Expired event has been received
		/// </summary>
		/// <param name="connectionHandle">connectionHandle</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnAuthenticatedPayloadTimeoutExpiredReceivedAsync(ConnectionHandle connectionHandle, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);

		/// <summary>
		/// To be called when an LE Phy Update Complete event has been received
		/// </summary>
		/// <param name="status">status</param>
		/// <param name="connectionHandle">connectionHandle</param>
		/// <param name="txPhy">txPhy</param>
		/// <param name="rxPhy">rxPhy</param>
		/// <param name="packetInfo">packetInfo</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnLePhyUpdateCompleteEventReceivedAsync(int status, ConnectionHandle connectionHandle, int txPhy, int rxPhy, IncomingPacketInfo packetInfo, CancellationToken cancellationToken);
		
		/// <summary>
		/// To be called when an LE Remote Connection Parameter Request has been received
		/// </summary>
		/// <param name="args">Parameters of the remote connection parameter request</param>
		/// <param name="cancellationToken">cancellationToken</param>
		Task OnRemoteConnectionParameterRequestAsync(RemoteConnectionParameterRequestEventArgs args, CancellationToken cancellationToken);
	}
}
