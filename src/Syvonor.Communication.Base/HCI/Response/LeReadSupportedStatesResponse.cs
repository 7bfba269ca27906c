/*
 * Decodes the controller's reply to LE Read Supported States: CreateFromData unpacks the status
 * byte and 64-bit mask through the constructor, then attaches the packet info.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The states and state combinations the link layer supports.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadSupportedStatesResponse : CommandResponseBase
{
	public LeSupportedStates LeStates { get; }

	public LeReadSupportedStatesResponse(byte status, ulong leStates)
		: base(CommandOpcode.LeReadSupportedStates, status, null)
	{
		// The raw mask is cast straight to the flags type, so bits with no named member are kept.
		LeStates = (LeSupportedStates)leStates;
	}

	public static LeReadSupportedStatesResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 8-byte states mask.
		LeReadSupportedStatesResponse result = StructPack.Unpack<LeReadSupportedStatesResponse>("BL", data, index);
		// Set here because the constructor StructPack calls takes only the unpacked fields.
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadSupportedStatesResponse: [LeStates: {LeStates}]";
	}
}
