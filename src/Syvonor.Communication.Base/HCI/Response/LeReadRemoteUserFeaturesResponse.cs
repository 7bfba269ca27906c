using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The LE features the peer uses on a connection, from the LE Read Remote Features Complete event;
/// the handle's value goes to the base so the waiter on that connection receives it.
/// </summary>
[ExcludeFromCodeCoverage]
public class LeReadRemoteUserFeaturesResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public LeSupportedFeatures LeFeatures { get; }

	public LeReadRemoteUserFeaturesResponse(byte status, ConnectionHandle connectionHandle, ulong leFeatures)
		: base(CommandOpcode.LeReadRemoteUsedFeatures, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
		LeFeatures = (LeSupportedFeatures)leFeatures;
	}

	/// <summary>
	/// Failure for a connection: only the status and the handle are set.
	/// </summary>
	public static LeReadRemoteUserFeaturesResponse CreateErrorResponse(byte status, ConnectionHandle connectionHandle)
	{
		if (status == 0)
		{
			throw new ArgumentException("status <> 0 expected", nameof(status));
		}
		return new LeReadRemoteUserFeaturesResponse(status, connectionHandle, 0);
	}

	public static LeReadRemoteUserFeaturesResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle, 8-byte LE feature mask.
		LeReadRemoteUserFeaturesResponse result = StructPack.Unpack<LeReadRemoteUserFeaturesResponse>("Bx(H)L", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"LeReadRemoteUserFeaturesResponse: [ConnectionHandle: {ConnectionHandle}, LeFeatures: {LeFeatures}]";
	}
}
