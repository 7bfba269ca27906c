using Syvonor.Communication.Base.HCI;
using Syvonor.Core.Domain;
using System;

namespace Syvonor.HCI.Manager.PackageReader
{
	/// <summary>
	/// Delegate that will be called by the package reader for every LE Meta HCI event that has been received
	/// </summary>
	/// <param name="subEventCode">Sub Event Code (Some HCI Meta events are further specified)</param>
	/// <param name="eventData">Data specific for this event</param>
	/// <param name="headerData">The bytes that where read from the device to comprise this event. Use for debugging purpose only</param>
	/// <param name="packetInfo">packetInfo</param>
	public delegate void HCILeMetaEventReceivedDelegate(HciLeMetaEvent subEventCode, byte[] eventData, byte[] headerData, IncomingPacketInfo packetInfo);
}
