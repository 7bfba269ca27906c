using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The static address assigned to the controller by its maker.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadStaticAddressResponse : CommandResponseBase
{
	public AddressWithoutType StaticAddress { get; }

	/// <summary>
	/// The address arrives least significant byte first, so it is reversed here.
	/// </summary>
	public ReadStaticAddressResponse(byte status, byte[] staticAddress)
		: base(CommandOpcode.VendorReadStaticAddress, status, null)
	{
		StaticAddress = new AddressWithoutType(staticAddress.Reverse());
	}

	public static ReadStaticAddressResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 6 address bytes.
		ReadStaticAddressResponse result = StructPack.Unpack<ReadStaticAddressResponse>("B6b", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"ReadStaticAddressResponse: [StaticAddress: {StaticAddress}]";
	}
}
