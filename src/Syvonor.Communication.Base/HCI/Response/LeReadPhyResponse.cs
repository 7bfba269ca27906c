using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The PHYs a connection currently uses; the handle's value goes to the base so the waiter on that
/// connection receives it.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadPhyResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public byte TxPhy { get; }

	public byte RxPhy { get; }

	public LeReadPhyResponse(byte status, ConnectionHandle connectionHandle, byte txPhy, byte rxPhy)
		: base(CommandOpcode.LeReadPhy, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
		TxPhy = txPhy;
		RxPhy = rxPhy;
	}

	public static LeReadPhyResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle, TX PHY, RX PHY.
		LeReadPhyResponse result = StructPack.Unpack<LeReadPhyResponse>("Bx(H)BB", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadPhyResponse: [ConnectionHandle: {ConnectionHandle}, TxPhy: {TxPhy}, RxPhy: {RxPhy}]";
	}
}
