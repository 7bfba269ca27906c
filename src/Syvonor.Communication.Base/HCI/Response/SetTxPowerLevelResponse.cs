/*
 * Represents the status-only reply to the vendor Set Tx Power Level command. CreateFromData
 * unpacks a single status byte with StructPack into the constructor and then attaches the incoming
 * packet info. The base receives only the opcode and the status, with no handle value.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Result of the vendor Set Tx Power Level command.
/// </summary>
[ExcludeFromCodeCoverage]
public class SetTxPowerLevelResponse : CommandResponseBase
{
	public SetTxPowerLevelResponse(byte status)
		: base(CommandOpcode.VendorSetTxPowerLevelCommand, status, null)
	{
	}

	public static SetTxPowerLevelResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status only.
		SetTxPowerLevelResponse result = StructPack.Unpack<SetTxPowerLevelResponse>("B", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"SetTxPowerLevelResponse: [Status: {StatusMessage}]";
	}
}
