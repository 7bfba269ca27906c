/*
 * Represents the outcome of an LE create connection attempt: either a completed connection with
 * handle, role, peer address and timing values, or a failure tagged with the phase in which it
 * failed. CreateFromData and CreateFromDataEx read the status byte first. A nonzero status yields
 * an error response through CreateErrorResponse, while zero hands the bytes to StructPack.Unpack
 * and then reverses the byte order of each unpacked address. The Ex variant also reads the local
 * and peer resolvable private addresses. Both parsers attach the incoming packet info last.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

[ExcludeFromCodeCoverage]
public class LeCreateConnectionResponse : CommandResponseBase
{
	/// <summary>
	/// Every constructor passes this opcode to the base, so responses from both the legacy and the
	/// extended parser report LeExtendedCreateConnection.
	/// </summary>
	private static CommandOpcode _commandOpcode = CommandOpcode.LeExtendedCreateConnection;

	public ConnectionHandle ConnectionHandle { get; set; }

	/// <summary>
	/// True only for the status UnknownConnectionIdentifier; every other failure status reports
	/// false.
	/// </summary>
	public bool WasCanceled => base.Status == (byte)HciErrorCode.UnknownConnectionIdentifier;

	public ConnectFailPhase ConnectFailPhase { get; private set; }

	public Role Role { get; }

	public Address PeerAddress { get; private set; }

	public AddressWithoutType LocalResolvablePrivateAddress { get; private set; }

	public AddressWithoutType PeerResolvablePrivateAddress { get; private set; }

	public ushort ConnInterval { get; }

	public ushort ConnLatency { get; }

	public ushort SupervisionTimeout { get; }

	public ClockAccuracy MasterClockAccuracy { get; }

	/// <summary>
	/// The parameter order mirrors the fields of the CreateFromData format string. The two
	/// resolvable private addresses stay null on this path.
	/// </summary>
	public LeCreateConnectionResponse(byte status, ConnectionHandle connectionHandle, Role role, Address peerAddress, ushort connInterval, ushort connLatency, ushort supervisionTimeout, ClockAccuracy masterClockAccuracy)
		: base(_commandOpcode, status, null)
	{
		ConnectionHandle = connectionHandle;
		Role = role;
		PeerAddress = peerAddress ?? throw new ArgumentNullException("peerAddress");
		ConnInterval = connInterval;
		ConnLatency = connLatency;
		SupervisionTimeout = supervisionTimeout;
		MasterClockAccuracy = masterClockAccuracy;
		ConnectFailPhase = ConnectFailPhase.NotFailed;
	}

	/// <summary>
	/// Extended form matching the CreateFromDataEx layout. All three addresses are required, and a
	/// null one throws ArgumentNullException.
	/// </summary>
	public LeCreateConnectionResponse(byte status, ConnectionHandle connectionHandle, Role role, Address peerAddress, AddressWithoutType localResolvablePrivateAddress, AddressWithoutType peerResolvablePrivateAddress, ushort connInterval, ushort connLatency, ushort supervisionTimeout, ClockAccuracy masterClockAccuracy)
		: base(_commandOpcode, status, null)
	{
		ConnectionHandle = connectionHandle;
		Role = role;
		PeerAddress = peerAddress ?? throw new ArgumentNullException("peerAddress");
		LocalResolvablePrivateAddress = localResolvablePrivateAddress ?? throw new ArgumentNullException("localResolvablePrivateAddress");
		PeerResolvablePrivateAddress = peerResolvablePrivateAddress ?? throw new ArgumentNullException("peerResolvablePrivateAddress");
		ConnInterval = connInterval;
		ConnLatency = connLatency;
		SupervisionTimeout = supervisionTimeout;
		MasterClockAccuracy = masterClockAccuracy;
		ConnectFailPhase = ConnectFailPhase.NotFailed;
	}

	/// <summary>
	/// Status-only constructor used for failures. ConnectFailPhase keeps its default until a caller
	/// sets it, as CreateErrorResponse does.
	/// </summary>
	internal LeCreateConnectionResponse(byte status)
		: base(_commandOpcode, status, null)
	{
	}

	/// <summary>
	/// Unlike the public constructors, this one does not null-check peerAddress and does not set
	/// ConnectFailPhase.
	/// </summary>
	internal LeCreateConnectionResponse(byte status, Address peerAddress, ConnectionHandle connectionHandle)
		: base(_commandOpcode, status, null)
	{
		PeerAddress = peerAddress;
		ConnectionHandle = connectionHandle;
	}

	public static LeCreateConnectionResponse CreateErrorResponse(byte status, ConnectFailPhase failedPhase)
	{
		if (status == 0)
		{
			throw new ArgumentException("status <> 0 expected", "status");
		}
		return new LeCreateConnectionResponse(status)
		{
			ConnectFailPhase = failedPhase
		};
	}

	public static LeCreateConnectionResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Only the status byte is checked for here. For a nonzero status nothing else is read, so
		// data {0x02} at index 0 yields an error response with status 2 and phase ConnectPhase.
		if (data.Length - index < 1)
		{
			throw new HciException("Invalid LE Create Connection Response received. Too short");
		}
		byte b = data[index];
		LeCreateConnectionResponse leCreateConnectionResponse;
		if (b != 0)
		{
			leCreateConnectionResponse = CreateErrorResponse(b, ConnectFailPhase.ConnectPhase);
		}
		else
		{
			// Layout: status, 16-bit handle, role and address type bytes, 6-byte peer address,
			// interval, latency, timeout, clock accuracy; each x builds the next listed type.
			leCreateConnectionResponse = StructPack.Unpack<LeCreateConnectionResponse>("Bx(H)xx(x6b)HHHx", data, index, typeof(ConnectionHandle), typeof(Role), typeof(Address), typeof(Syvonor.Domain.AddressType), typeof(ClockAccuracy));
			// Rebuilds the peer address with the same address type but with its six unpacked bytes
			// in reverse order.
			leCreateConnectionResponse.PeerAddress = new Address(leCreateConnectionResponse.PeerAddress.AddressType, ((AddressWithoutType)leCreateConnectionResponse.PeerAddress).ToByteArray().Reverse());
		}
		leCreateConnectionResponse.PacketInfo = packetInfo;
		return leCreateConnectionResponse;
	}

	public static LeCreateConnectionResponse CreateFromDataEx(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		if (data.Length - index < 1)
		{
			throw new HciException("Invalid LE Create Connection Response received. Too short");
		}
		byte b = data[index];
		LeCreateConnectionResponse leCreateConnectionResponse;
		if (b != 0)
		{
			leCreateConnectionResponse = CreateErrorResponse(b, ConnectFailPhase.ConnectPhase);
		}
		else
		{
			// In the extended layout, the local and peer resolvable private addresses follow the
			// peer address, six bytes each, and come before the interval, latency, timeout and
			// clock accuracy.
			leCreateConnectionResponse = StructPack.Unpack<LeCreateConnectionResponse>("Bx(H)xx(x6b)x(6b)x(6b)HHHx", data, index, typeof(ConnectionHandle), typeof(Role), typeof(Address), typeof(Syvonor.Domain.AddressType), typeof(AddressWithoutType), typeof(AddressWithoutType), typeof(ClockAccuracy));
			leCreateConnectionResponse.PeerAddress = new Address(leCreateConnectionResponse.PeerAddress.AddressType, ((AddressWithoutType)leCreateConnectionResponse.PeerAddress).ToByteArray().Reverse());
			// Both resolvable private addresses get the same byte reversal as the peer address.
			leCreateConnectionResponse.LocalResolvablePrivateAddress = new AddressWithoutType(leCreateConnectionResponse.LocalResolvablePrivateAddress.ToByteArray().Reverse());
			leCreateConnectionResponse.PeerResolvablePrivateAddress = new AddressWithoutType(leCreateConnectionResponse.PeerResolvablePrivateAddress.ToByteArray().Reverse());
		}
		leCreateConnectionResponse.PacketInfo = packetInfo;
		return leCreateConnectionResponse;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		// A failure prints only its phase. On success, the resolvable addresses print as empty
		// when the legacy parser left them null.
		if (!base.IsSuccess)
		{
			return $"Failed: ConnectFailPhase: {ConnectFailPhase}";
		}
		return $"ConnectionHandle: {(object)ConnectionHandle}, Role: {(object)Role}, PeerAddress: {(object)PeerAddress}, ConnInterval: {(object)ConnInterval}, ConnLatency: {(object)ConnLatency}, SupervisionTimeout: {(object)SupervisionTimeout}, MasterClockAccuracy: {(object)MasterClockAccuracy}, LocalResolvableAddress: {(object)LocalResolvablePrivateAddress}, PeerResolvableAddress: {(object)PeerResolvablePrivateAddress}";
	}
}
