/*
 * Holds the LE read channel map result for one connection handle together with its five-byte map.
 * CreateFromData unpacks the status, handle and map and attaches the packet info. The constructor
 * passes the map and size 5 to ValidateBuffer before storing it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

[ExcludeFromCodeCoverage]
public class LeReadChannelMapResponse : CommandResponseBase
{
	private readonly byte[] _channelMap;

	public ConnectionHandle ConnectionHandle { get; }

	public LeReadChannelMapResponse(byte status, ConnectionHandle connectionHandle, byte[] channelMap)
		: base(CommandOpcode.LeReadChannelMap, status, null, connectionHandle.Value)
	{
		ValidationHelpers.ValidateBuffer(channelMap, 5, "channelMap");
		ConnectionHandle = connectionHandle;
		_channelMap = channelMap;
	}

	public byte[] GetChannelMap()
	{
		// ToArray returns a new array, so callers cannot alter the stored map through the result.
		return _channelMap.ToArray();
	}

	public static LeReadChannelMapResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle (x builds the ConnectionHandle), then the 5 map bytes.
		LeReadChannelMapResponse result = StructPack.Unpack<LeReadChannelMapResponse>("Bx(H)5b", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		// Each byte becomes 0x plus two uppercase hex digits, so bytes 31 and 255 give "0x1F,
		// 0xFF".
		string arg = string.Join(", ", _channelMap.Select((byte a) => "0x" + a.ToString("X2")));
		return $"{base.ToString()},  LeReadChannelMap: [ConnectionHandle: {ConnectionHandle}, ChannelMap: {arg}]";
	}
}
