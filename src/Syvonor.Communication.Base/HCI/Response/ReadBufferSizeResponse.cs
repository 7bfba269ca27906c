/*
 * Holds the controller's reply to Read Buffer Size: CreateFromData unpacks the status and four
 * limits from the event bytes into the constructor, then attaches the packet info.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Buffer limits for ACL and synchronous data packets reported by the controller.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadBufferSizeResponse : CommandResponseBase
{
	public ushort AclDataPacketLength { get; }

	public byte SynchronousDataPacketLength { get; }

	public ushort TotalNumAclDataPackets { get; }

	public ushort TotalNumSynchronousDataPackets { get; }

	/// <summary>
	/// The parameter types and order match the unpack format "BHBHH" field for field, so a change
	/// to one must be made in the other too.
	/// </summary>
	public ReadBufferSizeResponse(byte status, ushort aclDataPacketLength, byte synchronousDataPacketLength, ushort totalNumAclDataPackets, ushort totalNumSynchronousDataPackets)
		: base(CommandOpcode.ReadBufferSize, status, null)
	{
		AclDataPacketLength = aclDataPacketLength;
		SynchronousDataPacketLength = synchronousDataPacketLength;
		TotalNumAclDataPackets = totalNumAclDataPackets;
		TotalNumSynchronousDataPackets = totalNumSynchronousDataPackets;
	}

	public static ReadBufferSizeResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, ACL length (16-bit), synchronous length (8-bit), ACL count (16-bit),
		// synchronous count (16-bit).
		ReadBufferSizeResponse result = StructPack.Unpack<ReadBufferSizeResponse>("BHBHH", data, index);
		// The constructor has no packet info parameter, so it is set on the unpacked object here.
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		// Only the ACL limits are printed; the synchronous ones are left out.
		return $"ReadBufferSizeResponse: [AclDataPacketLength: {AclDataPacketLength}, TotalNumAclDataPackets: {TotalNumAclDataPackets}]";
	}
}
