/*
 * Represents the outcome of the LE connection update command. A successful result carries the
 * connection handle plus the new interval, latency and supervision timeout, while a failure
 * carries only a nonzero status. Successes come from CreateFromData, which unpacks the raw event
 * bytes and then attaches the packet info. Failures come from CreateErrorResponse or
 * CreateResultFailure, and both go through the private status-only constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

[ExcludeFromCodeCoverage]
public class LeConnectionUpdateResponse : CommandResponseBase
{
	public ConnectionHandle ConnectionHandle { get; }

	public ushort ConnectionInterval { get; }

	public ushort ConnectionLatency { get; }

	public ushort SupervisionTimeout { get; }

	public LeConnectionUpdateResponse(byte status, ConnectionHandle connectionHandle, ushort connectionInterval, ushort connectionLatency, ushort supervisionTimeout)
		: base(CommandOpcode.LeConnectionUpdate, status, null, connectionHandle.Value)
	{
		ConnectionHandle = connectionHandle;
		ConnectionInterval = connectionInterval;
		ConnectionLatency = connectionLatency;
		SupervisionTimeout = supervisionTimeout;
	}

	/// <summary>
	/// Failure-only constructor: it leaves the handle and timing properties at their defaults and
	/// rejects status 0, so a success cannot be built without its values.
	/// </summary>
	private LeConnectionUpdateResponse(byte status)
		: base(CommandOpcode.LeConnectionUpdate, status, null)
	{
		if (status == 0)
		{
			throw new ArgumentException("status <> 0 expected", "status");
		}
	}

	public static LeConnectionUpdateResponse CreateErrorResponse(HciErrorCode errorCode)
	{
		if (errorCode == HciErrorCode.NO_ERROR)
		{
			throw new ArgumentException("status <> 0 expected", "errorCode");
		}
		return new LeConnectionUpdateResponse((byte)errorCode);
	}

	/// <summary>
	/// Turns a failed command status reply into this response type by copying its status byte, so
	/// callers get the same type whether the command was rejected early or failed later.
	/// </summary>
	public static LeConnectionUpdateResponse CreateResultFailure(CommandStatusResponse response)
	{
		if (response == null)
		{
			throw new ArgumentNullException("response");
		}
		if (response.IsSuccess)
		{
			throw new ArgumentException("Expected failed response", "response");
		}
		return new LeConnectionUpdateResponse(response.Status);
	}

	public static LeConnectionUpdateResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status byte, a 16-bit handle wrapped as ConnectionHandle (x), then interval,
		// latency and timeout as 16-bit values.
		LeConnectionUpdateResponse result = StructPack.Unpack<LeConnectionUpdateResponse>("Bx(H)HHH", data, index, typeof(ConnectionHandle));
		// Unpack does not fill PacketInfo, so it is attached here after the object is built.
		result.PacketInfo = packetInfo;
		return result;
	}
}
