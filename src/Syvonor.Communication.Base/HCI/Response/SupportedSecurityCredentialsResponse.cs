using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response;

/// <summary>
/// The security credentials the platform supports: a count, then that many 6-byte entries that
/// <see cref="CredentialInfo"/> parses.
/// </summary>
[ExcludeFromCodeCoverage]
public class SupportedSecurityCredentialsResponse : CommandResponseBase
{
	private readonly CredentialInfo[] _credentials;

	public SupportedSecurityCredentialsResponse(byte status, byte count, byte[] entries)
		: base(CommandOpcode.JalvivikGetSupportedSecurityCredentials, status, null)
	{
		_credentials = Enumerable.Range(0, count).Select(i => CredentialInfo.Parse(entries, i * 6)).ToArray();
	}

	public CredentialInfo[] Credentials => _credentials.ToArray();

	public static SupportedSecurityCredentialsResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
	{
		// Layout: status, entry count, then the entries.
		SupportedSecurityCredentialsResponse result = StructPack.Unpack<SupportedSecurityCredentialsResponse>("BBb", data, index);
		result.PacketInfo = packetInfo;
		return result;
	}

	[ExcludeFromCodeCoverage]
	public override string ToString()
	{
		return "SupportedSecurityCredentialsResponse:\r\n" + CredentialInfo.FormatCredentialsToString(_credentials);
	}
}
