using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Result of an LE Set Data Length (standard or vendor command); the handle's value goes to the
/// base so the waiter on that connection receives it.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeSetDataLengthResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public LeSetDataLengthResponse(byte status, ConnectionHandle connectionHandle)
		: base(CommandOpcode.LeSetDataLength, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
	}

	public static LeSetDataLengthResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle.
		LeSetDataLengthResponse result = StructPack.Unpack<LeSetDataLengthResponse>("Bx(H)", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeSetDataLengthResponse: [Status: {StatusMessage}, ConnectionHandle: {ConnectionHandle}]";
	}
}
