/*
 * Decodes the supported-commands reply into a status and a 64-octet bit map. The map is kept
 * private and handed out only as copies.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The 64-octet supported-commands bit map of the local controller.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadLocalSupportedCommandsResponse : CommandResponseBase
{
	/// <summary>
	/// Never exposed directly; GetSupportedCommands is the only accessor.
	/// </summary>
	private readonly byte[] _supportedCommands;

	public ReadLocalSupportedCommandsResponse(byte status, byte[] supportedCommands)
		: base(CommandOpcode.ReadLocalSupportedCommands, status, null)
	{
		_supportedCommands = supportedCommands;
	}

	public byte[] GetSupportedCommands()
	{
		// ToArray builds a new array on each call, so a caller that changes the result leaves the
		// stored map as it was.
		return _supportedCommands.ToArray();
	}

	public static ReadLocalSupportedCommandsResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 64 octets of the map.
		ReadLocalSupportedCommandsResponse result = StructPack.Unpack<ReadLocalSupportedCommandsResponse>("B64b", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		// ToString reads the stored map itself for the hex dump, without copying it.
		return $"ReadLocalSupportedCommandsResponse: [SupportedCommands: {_supportedCommands.ToHexString()}]";
	}
}
