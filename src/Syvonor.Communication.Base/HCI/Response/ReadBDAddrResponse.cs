using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The public device address of the controller.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadBDAddrResponse : CommandResponseBase
{
	public AddressWithoutType BdAddr { get; }

	/// <summary>
	/// The address arrives least significant byte first, so it is reversed here.
	/// </summary>
	public ReadBDAddrResponse(byte status, byte[] bdAddr)
		: base(CommandOpcode.ReadBluetoothControllerAddress, status, null)
	{
		BdAddr = new AddressWithoutType(bdAddr.Reverse());
	}

	public static ReadBDAddrResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 6 address bytes.
		ReadBDAddrResponse result = StructPack.Unpack<ReadBDAddrResponse>("B6b", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"ReadBDAddrResponse: [BdAddr: {BdAddr}]";
	}
}
