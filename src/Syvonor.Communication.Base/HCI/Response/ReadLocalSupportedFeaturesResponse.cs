/*
 * Decodes the local LMP feature reply into a status and a raw 64-bit mask, kept as a plain ulong
 * and shown in hex.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The LMP features bit mask of the local controller.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadLocalSupportedFeaturesResponse : CommandResponseBase
{
	/// <summary>
	/// Kept as a raw ulong with no enum mapping; callers test the bits themselves.
	/// </summary>
	public ulong LmpFeatures { get; }

	public ReadLocalSupportedFeaturesResponse(byte status, ulong lmpFeatures)
		: base(CommandOpcode.ReadLocalSupportedFeatures, status, null)
	{
		LmpFeatures = lmpFeatures;
	}

	public static ReadLocalSupportedFeaturesResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 8-byte feature mask.
		ReadLocalSupportedFeaturesResponse result = StructPack.Unpack<ReadLocalSupportedFeaturesResponse>("BL", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		// X16 pads to 16 hex digits, so a mask of 1 prints as 0x0000000000000001.
		return $"ReadLocalSupportedFeaturesResponse: [LmpFeatures: 0x{LmpFeatures:X16}]";
	}
}
