using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The resolvable private address the controller currently uses towards the peer.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadLocalResolvableAddressResponse : CommandResponseBase
{
	public AddressWithoutType LocalResolvableAddress { get; }

	/// <summary>
	/// The address arrives least significant byte first, so it is reversed here.
	/// </summary>
	public LeReadLocalResolvableAddressResponse(byte status, byte[] localResolvableAddress)
		: base(CommandOpcode.LeReadLocalResolvableAddress, status, null)
	{
		LocalResolvableAddress = new AddressWithoutType(localResolvableAddress.Reverse());
	}

	public static LeReadLocalResolvableAddressResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 6 address bytes.
		LeReadLocalResolvableAddressResponse result = StructPack.Unpack<LeReadLocalResolvableAddressResponse>("B6b", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadLocalResolvableAddressResponse: [LocalResolvableAddress: {LocalResolvableAddress}]";
	}
}
