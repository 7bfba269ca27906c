using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Version information of the peer's controller, from the Read Remote Version Information Complete
/// event; the handle's value goes to the base so the waiter on that connection receives it.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadRemoteVersionInfoResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public byte Version { get; }

	public ushort ManufacturerName { get; }

	public ushort SubVersion { get; }

	public ReadRemoteVersionInfoResponse(byte status, ConnectionHandle connectionHandle, byte version, ushort manufacturerName, ushort subVersion)
		: base(CommandOpcode.ReadRemoteVersionInfo, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
		Version = version;
		ManufacturerName = manufacturerName;
		SubVersion = subVersion;
	}

	/// <summary>
	/// Failure for a connection: only the status and the handle are set.
	/// </summary>
	public static ReadRemoteVersionInfoResponse CreateErrorResponse(byte status, ConnectionHandle connectionHandle)
	{
		if (status == 0)
		{
			throw new ArgumentException("status <> 0 expected", nameof(status));
		}
		return new ReadRemoteVersionInfoResponse(status, connectionHandle, 0, 0, 0);
	}

	public static ReadRemoteVersionInfoResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle, version, manufacturer (16-bit), subversion (16-bit).
		ReadRemoteVersionInfoResponse result = StructPack.Unpack<ReadRemoteVersionInfoResponse>("Bx(H)BHH", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"ReadRemoteVersionInfoResponse: [ConnectionHandle: {ConnectionHandle}, Version: {Version}, ManufacturerName: 0x{ManufacturerName:X4}, SubVersion: 0x{SubVersion:X4}]";
	}
}
