/*
 * Holds the parameters of a pairing response, built either by parsing a raw byte sequence or from
 * values given directly. Parsing reads six bytes in fixed order: IO capabilities, out-of-band
 * flags, authentication requirements, maximum encryption key size, then the initiator and
 * responder key distribution formats. The first two bytes and the key size are taken as they
 * stand, while the authentication and key distribution bytes go through EncodingHelpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Communication.Base.SMP;
using Syvonor.SMP.Exceptions;

namespace Syvonor.SMP.Domain
{
    public class SmpPairingResponseResponse : SmpResponseBase
    {
        public IoCapabilities IoCapabilities { get; }

        public OobDataFlags OobDataFlags { get; }

        public NibelungSecurityCapabilities AuthReq { get; }

        public byte MaxEncryptionKeySize { get; }

        public LeKeyDistributionFormats InitiatorKeyFormats { get; }

        public LeKeyDistributionFormats ResponderKeyFormats { get; }

        /// <summary>
        /// A null sequence throws ArgumentNullException, and fewer than six bytes throws
        /// SmpException; bytes after the sixth are ignored, so a seven-byte input parses the same
        /// as its first six.
        /// </summary>
        public SmpPairingResponseResponse(IEnumerable<byte> value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // The sequence is read once into an array, so the length check and the indexed reads
            // below see the same bytes.
            var parameters = value.ToArray();
            if (parameters.Length < 6)
            {
                throw new SmpException("Invalid packet size");
            }

            // The enum casts accept any byte value, including ones the enums do not name; nothing
            // here checks the range.
            IoCapabilities = (IoCapabilities)parameters[0];
            OobDataFlags = (OobDataFlags)parameters[1];
            AuthReq = EncodingHelpers.DecodeAuthReq(parameters[2]);
            MaxEncryptionKeySize = parameters[3];
            InitiatorKeyFormats = EncodingHelpers.DecodeKeyDistFormat(parameters[4]);
            ResponderKeyFormats = EncodingHelpers.DecodeKeyDistFormat(parameters[5]);
        }

        /// <summary>
        /// Stores the given values as they are, with none of the size or null checks the parsing
        /// constructor applies.
        /// </summary>
        public SmpPairingResponseResponse(
            IoCapabilities ioCapabilities,
            OobDataFlags oobDataFlags,
            NibelungSecurityCapabilities authReq,
            byte maxEncryptionKeySize,
            LeKeyDistributionFormats initiatorKeyFormats,
            LeKeyDistributionFormats responderKeyFormats)
        {
            this.IoCapabilities = ioCapabilities;
            this.OobDataFlags = oobDataFlags;
            this.AuthReq = authReq;
            this.MaxEncryptionKeySize = maxEncryptionKeySize;
            this.InitiatorKeyFormats = initiatorKeyFormats;
            this.ResponderKeyFormats = responderKeyFormats;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format(
                "IoCapabilities: {0}, OobDataFlags: {1},"
                + " AuthReq: {2}, MaxEncryptionKeySize: {3},"
                + " initiatorKeyFormats: {4}, responderKeyFormats: {5}",
                this.IoCapabilities, this.OobDataFlags,
                this.AuthReq, this.MaxEncryptionKeySize,
                this.InitiatorKeyFormats, this.ResponderKeyFormats);
        }
    }
}
