/*
 * Holds the LE read default data length result: the suggested maximum transmit octets and transmit
 * time. CreateFromData unpacks both from the event bytes and then attaches the packet info.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

[ExcludeFromCodeCoverage]
public class LeReadDefaultDataLengthResponse : CommandResponseBase
{
	public ushort SuggestedMaxTxOctets { get; }

	public ushort SuggestedMaxTxTime { get; }

	public LeReadDefaultDataLengthResponse(byte status, ushort suggestedMaxTxOctets, ushort suggestedMaxTxTime)
		: base(CommandOpcode.LeReadDefaultDataLength, status, null)
	{
		SuggestedMaxTxOctets = suggestedMaxTxOctets;
		SuggestedMaxTxTime = suggestedMaxTxTime;
	}

	public static LeReadDefaultDataLengthResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Format BHH reads a status byte and then two 16-bit values, in the same order as the
		// constructor's octets and time parameters.
		LeReadDefaultDataLengthResponse result = StructPack.Unpack<LeReadDefaultDataLengthResponse>("BHH", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return "LeReadDefaultDataLength:\r\n" + $"\tSuccess              : {IsSuccess}\r\n" + $"\tSuggestedMaxTxOctets : {SuggestedMaxTxOctets}\r\n" + $"\tSuggestedMaxTxTime   : {SuggestedMaxTxTime}";
	}
}
