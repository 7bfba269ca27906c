/*
 * Decodes the controller's reply to the resolving-list size query: a status byte followed by a
 * one-byte capacity.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The number of resolving-list entries the controller can hold.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadResolvingListSizeResponse : CommandResponseBase
{
	public byte ResolvingListSize { get; }

	public LeReadResolvingListSizeResponse(byte status, byte resolvingListSize)
		: base(CommandOpcode.LeReadResolvingListSize, status, null)
	{
		ResolvingListSize = resolvingListSize;
	}

	public static LeReadResolvingListSizeResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// "BB" reads two single bytes starting at index, the status first and then the size.
		LeReadResolvingListSizeResponse result = StructPack.Unpack<LeReadResolvingListSizeResponse>("BB", data, index);
		// PacketInfo is not part of the unpacked layout, so it is attached afterwards.
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadResolvingListSizeResponse: [ResolvingListSize: {ResolvingListSize}]";
	}
}
