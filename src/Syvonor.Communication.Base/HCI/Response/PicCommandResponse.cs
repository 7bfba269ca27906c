using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Reply to a command passed through the controller to the dongle's PIC; Data holds the PIC's answer.
/// </summary>
[ExcludeFromCodeCoverage]
public class PicCommandResponse : CommandResponseBase
{
	private readonly byte[] _data;

	public PicCommandResponse(byte status, byte[] data)
		: base(CommandOpcode.JalvivikPicCommand, status, null)
	{
		_data = data;
	}

	/// <summary>
	/// Returns a copy so callers cannot change the stored answer.
	/// </summary>
	public byte[] Data => _data.ToArray();

	public static PicCommandResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the answer up to the end of the event.
		PicCommandResponse result = StructPack.Unpack<PicCommandResponse>("Bb", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"PicCommandResponse: [Status: {StatusMessage}, Data: {_data.ToHexString()}]";
	}
}
