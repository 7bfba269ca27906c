/*
 * Holds one credential entry of three 16-bit values, parsed from a byte buffer and formatted as a
 * text table. Parse reads six bytes starting at index. FormatCredentialsToString writes a header,
 * then one aligned row per entry, or a "No credentials" line when the array is empty.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class CredentialInfo
    {
        public ushort KeyVersion { get; }
        public ushort KeyIndex { get; }
        public ushort FittingType { get; }

        public CredentialInfo(ushort keyVersion, ushort keyIndex, ushort fittingType)
        {
            KeyVersion = keyVersion;
            KeyIndex = keyIndex;
            FittingType = fittingType;
        }

        public static CredentialInfo Parse(byte[] data, int index)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Six bytes are needed from index onward. With a 10-byte buffer, index 4 passes (10 -
            // 4 = 6) and index 5 throws (10 - 5 = 5).
            if (index < 0 || (data.Length - index) < 6)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // BitConverter uses the machine's byte order, so on a little-endian host the bytes
            // 0x01 0x00 read as 1.
            return new CredentialInfo(BitConverter.ToUInt16(data, index), BitConverter.ToUInt16(data, index + 2),
                BitConverter.ToUInt16(data, index + 4));
        }

        public static string FormatCredentialsToString(CredentialInfo[] credentialInfos)
        {
            if (credentialInfos == null)
            {
                throw new ArgumentNullException(nameof(credentialInfos));
            }

            var builder = new StringBuilder();

            builder.AppendLine("Version Key-Index  Type");
            builder.AppendLine("=======================");

            if (credentialInfos.Length == 0)
            {
                builder.AppendLine("No credentials");
            }
            else
            {
                foreach (var credentialInfo in credentialInfos)
                {
                    // The version is left-aligned in 6 columns and the key index in 10 so the rows
                    // line up under the header. Each row ends with Environment.NewLine.
                    builder.AppendFormat("{0,-6}  {1,-10} {2}{3}", credentialInfo.KeyVersion, credentialInfo.KeyIndex,
                        credentialInfo.FittingType, Environment.NewLine);
                }
            }

            return builder.ToString();
        }

        public override string ToString()
        {
            return $"{nameof(KeyVersion)}: {KeyVersion}, {nameof(KeyIndex)}: {KeyIndex}, {nameof(FittingType)}: {FittingType}";
        }
    }
}
