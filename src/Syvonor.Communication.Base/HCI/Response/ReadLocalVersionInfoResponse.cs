/*
 * Decodes the local version reply into a status and five version fields, read from a fixed
 * nine-byte layout that includes the status byte.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// Version information of the local controller.
/// </summary>
[ExcludeFromCodeCoverage]
public class ReadLocalVersionInfoResponse : CommandResponseBase
{
	public byte HciVersion { get; }

	public ushort HciRevision { get; }

	public byte LmpVersion { get; }

	/// <summary>
	/// Holds a 16-bit numeric code rather than text; ToString shows it as four hex digits.
	/// </summary>
	public ushort ManufacturerName { get; }

	public ushort LmpSubversion { get; }

	public ReadLocalVersionInfoResponse(byte status, byte hciVersion, ushort hciRevision, byte lmpVersion, ushort manufacturerName, ushort lmpSubversion)
		: base(CommandOpcode.ReadLocalVersionInfo, status, null)
	{
		HciVersion = hciVersion;
		HciRevision = hciRevision;
		LmpVersion = lmpVersion;
		ManufacturerName = manufacturerName;
		LmpSubversion = lmpSubversion;
	}

	public static ReadLocalVersionInfoResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, HCI version, HCI revision (16-bit), LMP version, manufacturer (16-bit),
		// LMP subversion (16-bit).
		ReadLocalVersionInfoResponse result = StructPack.Unpack<ReadLocalVersionInfoResponse>("BBHBHH", data, index);
		// Attached after unpacking because the layout string covers only the payload fields.
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		// HciVersion is converted to text by HciVersionMapper, while the 16-bit fields are padded
		// to four hex digits, so 10 prints as 0x000A.
		return $"ReadLocalVersionInfoResponse: [HciVersion: {HciVersionMapper.HciVersionToString(HciVersion)}, HciRevision: 0x{HciRevision:X4}, LmpVersion: {LmpVersion}, ManufacturerName: 0x{ManufacturerName:X4}, LmpSubversion: 0x{LmpSubversion:X4}]";
	}
}
