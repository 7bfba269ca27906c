using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Signal strength of a connection in dBm; the handle's value goes to the base so the waiter on
/// that connection receives it.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadRSSIResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public sbyte RSSI { get; }

	public ReadRSSIResponse(byte status, ConnectionHandle connectionHandle, byte rssi)
		: base(CommandOpcode.ReadRSSI, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
		RSSI = unchecked((sbyte)rssi);
	}

	public static ReadRSSIResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle, signed RSSI byte.
		ReadRSSIResponse result = StructPack.Unpack<ReadRSSIResponse>("Bx(H)B", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"ReadRSSIResponse: [ConnectionHandle: {ConnectionHandle}, RSSI: {RSSI}]";
	}
}
