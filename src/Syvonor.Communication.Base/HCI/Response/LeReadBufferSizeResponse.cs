/*
 * Holds the LE read buffer size result: the maximum LE data packet length and the total number of
 * LE data packets. CreateFromData parses these from the raw event bytes and then attaches the
 * packet info.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

[ExcludeFromCodeCoverage]
public class LeReadBufferSizeResponse : CommandResponseBase
{
	public ushort LeDataPacketLength { get; }

	public byte TotalNumLeDataPackets { get; }

	public LeReadBufferSizeResponse(byte status, ushort leDataPacketLength, byte totalNumLeDataPackets)
		: base(CommandOpcode.LeReadBufferSize, status, null)
	{
		LeDataPacketLength = leDataPacketLength;
		TotalNumLeDataPackets = totalNumLeDataPackets;
	}

	public static LeReadBufferSizeResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Format BHB reads a status byte, a 16-bit packet length and an 8-bit packet count, in
		// constructor parameter order.
		LeReadBufferSizeResponse result = StructPack.Unpack<LeReadBufferSizeResponse>("BHB", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadBufferSizeResponse: [LeDataPacketLength: {LeDataPacketLength}, TotalNumLeDataPackets: {TotalNumLeDataPackets}]";
	}
}
