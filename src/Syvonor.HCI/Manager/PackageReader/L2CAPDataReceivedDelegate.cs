using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;
using System;

namespace Syvonor.HCI.Manager.PackageReader
{
	/// <summary>
	/// Callback when an L2CAP package has been received
	/// </summary>
	/// <param name="connectionHandle">The Bluetooth connection this data corresponds to</param>
	/// <param name="data">Data (octets) ready to be decoded</param>
	/// <param name="pbFlags">Packet Boundary Flags. If APBroadcast then we know it's a connectionless broadcast message.</param>
	/// <param name="headerData">The bytes that where read from the device to comprise this event. Use for debugging purpose only</param>
	/// <param name="packetInfo">packetInfo</param>
	public delegate void L2CAPDataReceivedDelegate(ConnectionHandle connectionHandle, byte[] data, AclPacketBoundaryFlags pbFlags, byte[] headerData, IncomingPacketInfo packetInfo);
}
