using Syvonor.Communication.Base.HCI;
using Syvonor.Core.Domain;
using System;

namespace Syvonor.HCI.Manager.PackageReader
{
	/// <summary>
	/// Delegate that will be called by the package reader for every HCI event that has been received
	/// </summary>
	/// <param name="eventCode">Event Code</param>
	/// <param name="eventData">Event Specific Data</param>
	/// <param name="headerData">The bytes that where read from the device to comprise this event. Use for debugging purpose only</param>
	/// <param name="packetInfo">packetInfo</param>
	public delegate void HCIEventReceivedDelegate(HciEvent eventCode, byte[] eventData, byte[] headerData, IncomingPacketInfo packetInfo);
}
