using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The resolvable private address the peer currently uses.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadPeerResolvableAddressResponse : CommandResponseBase
{
	public AddressWithoutType PeerResolvableAddress { get; }

	/// <summary>
	/// The address arrives least significant byte first, so it is reversed here.
	/// </summary>
	public LeReadPeerResolvableAddressResponse(byte status, byte[] peerResolvableAddress)
		: base(CommandOpcode.LeReadPeerResolvableAddress, status, null)
	{
		PeerResolvableAddress = new AddressWithoutType(peerResolvableAddress.Reverse());
	}

	public static LeReadPeerResolvableAddressResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the 6 address bytes.
		LeReadPeerResolvableAddressResponse result = StructPack.Unpack<LeReadPeerResolvableAddressResponse>("B6b", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadPeerResolvableAddressResponse: [PeerResolvableAddress: {PeerResolvableAddress}]";
	}
}
