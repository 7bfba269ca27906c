using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Reply to the vendor proximity command; Data holds the answer that follows the status.
/// </summary>
[ExcludeFromCodeCoverage]
public class ProximityCommandResponse : CommandResponseBase
{
	private readonly byte[] _data;

	public ProximityCommandResponse(byte status, byte[] data)
		: base(CommandOpcode.JalvivikProximityCommand, status, null)
	{
		_data = data;
	}

	/// <summary>
	/// Returns a copy so callers cannot change the stored answer.
	/// </summary>
	public byte[] Data => _data.ToArray();

	public static ProximityCommandResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, then the answer up to the end of the event.
		ProximityCommandResponse result = StructPack.Unpack<ProximityCommandResponse>("Bb", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return $"ProximityCommandResponse: [Status: {StatusMessage}, Data: {_data.ToHexString()}]";
	}
}
