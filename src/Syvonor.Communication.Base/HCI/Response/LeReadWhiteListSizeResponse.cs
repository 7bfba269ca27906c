/*
 * Decodes the reply to the white-list size query into a status and a one-byte entry count, then
 * attaches the packet info.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The number of white-list entries the controller can hold.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadWhiteListSizeResponse : CommandResponseBase
{
	public byte WhiteListSize { get; }

	public LeReadWhiteListSizeResponse(byte status, byte whiteListSize)
		: base(CommandOpcode.LeReadWhiteListSize, status, null)
	{
		// Because this is a byte, the reported size can only range from 0 to 255.
		WhiteListSize = whiteListSize;
	}

	public static LeReadWhiteListSizeResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// "BB" reads the status byte and then the size byte, starting at index.
		LeReadWhiteListSizeResponse result = StructPack.Unpack<LeReadWhiteListSizeResponse>("BB", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadWhiteListSizeResponse: [WhiteListSize: {WhiteListSize}]";
	}
}
