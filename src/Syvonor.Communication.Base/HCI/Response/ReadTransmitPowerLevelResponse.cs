using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Transmit power level of a connection in dBm; the handle's value goes to the base so the waiter
/// on that connection receives it.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadTransmitPowerLevelResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public sbyte TransmitPowerLevel { get; }

	public ReadTransmitPowerLevelResponse(byte status, ConnectionHandle connectionHandle, byte transmitPowerLevel)
		: base(CommandOpcode.ReadTransmitPowerLevel, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
		TransmitPowerLevel = unchecked((sbyte)transmitPowerLevel);
	}

	public static ReadTransmitPowerLevelResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, 16-bit handle, signed power level byte.
		ReadTransmitPowerLevelResponse result = StructPack.Unpack<ReadTransmitPowerLevelResponse>("Bx(H)B", data, index, typeof(ConnectionHandle));
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"ReadTransmitPowerLevelResponse: [ConnectionHandle: {ConnectionHandle}, TransmitPowerLevel: {TransmitPowerLevel}]";
	}
}
