/*
 * Decodes the command-complete payload of the local LE feature query into a status and a feature
 * mask, then attaches the packet info once the object has been unpacked.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The LE features supported by the local controller.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadLocalSupportedFeaturesResponse : CommandResponseBase
{
	public LeSupportedFeatures LeFeatures { get; }

	public LeReadLocalSupportedFeaturesResponse(byte status, ulong leFeatures)
		: base(CommandOpcode.LeReadLocalSupportedFeatures, status, null)
	{
		// The cast keeps the incoming bits as they are, without checking that they match defined
		// members.
		LeFeatures = (LeSupportedFeatures)leFeatures;
	}

	public static LeReadLocalSupportedFeaturesResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 8-byte LE feature mask.
		LeReadLocalSupportedFeaturesResponse result = StructPack.Unpack<LeReadLocalSupportedFeaturesResponse>("BL", data, index);
		// PacketInfo is not a constructor argument, so it is set on the unpacked object before it
		// is returned.
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadLocalSupportedFeaturesResponse: [LeFeatures: {LeFeatures}]";
	}
}
