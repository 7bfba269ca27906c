/*
 * Read-only view of a parsed security manager certificate: its header fields, signature, serial
 * number, and public key with its type.
 */
using System;
namespace Privevex.NLWSMAPI
{
    public interface INLWSMCertificate
    {
        byte Version { get; }
        CertificateType TypeOfCertificate { get; }
        SignatureType TypeOfSignature { get; }
        Byte[] Signature { get; }
        ushort CertificatePayloadSize { get; }
        uint SerialNumber { get; }
        KeyType PublicKeyType { get; }
        Byte[] PublicKey { get; }
    }
}
