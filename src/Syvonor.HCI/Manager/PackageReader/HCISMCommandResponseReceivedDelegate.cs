using Syvonor.Core.Domain;
using System;

namespace Syvonor.HCI.Manager.PackageReader
{
	/// <summary>
	/// Delegate that is executed when a HCI Security Manager Command has been received 
	/// </summary>
	/// <param name="responseData">All response data for the command</param>
	/// <param name="packetInfo">packetInfo</param>
	public delegate void HCISMCommandResponseReceivedDelegate(byte[] responseData, IncomingPacketInfo packetInfo);
}
