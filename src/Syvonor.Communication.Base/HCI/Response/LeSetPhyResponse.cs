using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Result of an LE Set PHY, from the LE PHY Update Complete event; the success path passes the
/// handle's value to the base so the waiter on that connection receives it, while the failure
/// paths pass none.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeSetPhyResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public byte TxPhy { get; }

	public byte RxPhy { get; }

	public LeSetPhyResponse(byte status, ConnectionHandle connectionHandle, byte txPhy, byte rxPhy)
		: base(CommandOpcode.LeSetPhy, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
		TxPhy = txPhy;
		RxPhy = rxPhy;
	}

	private LeSetPhyResponse(byte status)
		: base(CommandOpcode.LeSetPhy, status, null)
	{
		if (status == 0)
		{
			throw new ArgumentException("status <> 0 expected", nameof(status));
		}
	}

	public static LeSetPhyResponse CreateErrorResponse(HciErrorCode errorCode)
	{
		return new LeSetPhyResponse((byte)errorCode);
	}

	/// <summary>
	/// Builds a failure from a command status that already reported an error.
	/// </summary>
	public static LeSetPhyResponse CreateResultFailure(CommandStatusResponse response)
	{
		if (response == null)
		{
			throw new ArgumentNullException(nameof(response));
		}
		if (response.IsSuccess)
		{
			throw new ArgumentException("Expected failed response", nameof(response));
		}
		return new LeSetPhyResponse(response.Status);
	}

	public static LeSetPhyResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle, TX PHY, RX PHY.
		LeSetPhyResponse result = StructPack.Unpack<LeSetPhyResponse>("Bx(H)BB", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeSetPhyResponse: [Status: {StatusMessage}, ConnectionHandle: {ConnectionHandle}, TxPhy: {TxPhy}, RxPhy: {RxPhy}]";
	}
}
