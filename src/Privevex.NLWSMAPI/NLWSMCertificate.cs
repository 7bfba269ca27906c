/*
 * Parses a raw certificate byte array into typed fields. The constructor reads a common header,
 * then picks the ECC or RSA layout purely by the array's total length. Both layouts share the
 * offset constants below. An array of any other length keeps only the header fields and leaves
 * Signature, SerialNumber, PublicKeyType and PublicKey at their defaults.
 */
using System;

namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Certificate
    /// </summary>
    public class NLWSMCertificate : INLWSMCertificate
    {
        /// <summary>
        /// The ECC layout is: signature at 6 for 64 bytes (6–69), serial number at 70–73, key type
        /// byte at 74, and public key at 75–138, which adds up to the 139-byte ECC certificate
        /// size.
        /// </summary>
        readonly int ECCSerialNumberOffset = 70;
        /// <summary>
        /// The RSA layout is: signature at 6 for 256 bytes (6–261), serial number at 262–265, key
        /// type byte at 266, and public key at 267–522, which fills the 523-byte RSA certificate
        /// size.
        /// </summary>
        readonly int RSASerialNumberOffset = 262;
        readonly int ECCPublicKeyTypeOffset = 74;
        readonly int RSAPublicKeyTypeOffset = 266;
        readonly int CertificatePayloadOffset = 4;
        readonly int ECCPublicKKeyOffset = 75;
        readonly int RSAPublicKeyOffset = 267;
        readonly int ECCPublicKeySize = 64;
        readonly int RSAPublicKeySize = 256;
        readonly int SignatureOffset = 6;

        /// <summary>
        /// The certificate
        /// </summary>
        /// <param name="cert"></param>
        internal NLWSMCertificate(byte[] cert)
        {
            Version = cert[0];
            TypeOfCertificate = (CertificateType)cert[1];
            TypeOfSignature = (SignatureType)cert[2];
            // Byte 3 is not read. The payload size is a two-byte value at offset 4 in host byte
            // order, so the array must hold at least six bytes or this throws.
            CertificatePayloadSize = BitConverter.ToUInt16(cert, CertificatePayloadOffset);
            if (cert.Length == NLWSMMapper.EccCertificateSize) LoadAsECC(cert);
            // The two lengths are exclusive, so at most one loader runs. When the mapper builds
            // the array, its length always matches one of them.
            if (cert.Length == NLWSMMapper.RSACertificateSize) LoadAsRSA(cert);
        }
        private void LoadAsECC(byte[] cert)
        {
            Signature = GetBytes(cert, SignatureOffset, NLWSMMapper.EccSignatureSize);
            SerialNumber = BitConverter.ToUInt32(cert, ECCSerialNumberOffset);
            PublicKeyType = (KeyType)cert[ECCPublicKeyTypeOffset];
            PublicKey = GetBytes(cert, ECCPublicKKeyOffset, ECCPublicKeySize);
        }
        private void LoadAsRSA(byte[] cert)
        {
            // The RSA signature length is taken from the 256-byte encrypted-data constant, which
            // matches the gap before the serial number at 262.
            Signature = GetBytes(cert, SignatureOffset, NLWSMMapper.EncryptedMacKeyAndDataSize);
            SerialNumber = BitConverter.ToUInt32(cert, RSASerialNumberOffset);
            PublicKeyType = (KeyType)cert[RSAPublicKeyTypeOffset];
            PublicKey = GetBytes(cert, RSAPublicKeyOffset, RSAPublicKeySize);
        }
        private byte[] GetBytes(byte[] source, int sourceStart, int noBytes)
        {
            byte[] target = new byte[noBytes];
            Array.Copy(source, sourceStart, target, 0, noBytes);
            return target;
        }

        /// <summary>
        /// Version
        /// </summary>
        public byte Version { get; set; }
        /// <summary>
        /// Type of certificate
        /// </summary>
        public CertificateType TypeOfCertificate { get; set; }
        /// <summary>
        /// Type of signature
        /// </summary>
        public SignatureType TypeOfSignature { get; set; }
        /// <summary>
        /// Certificate payload size
        /// </summary>
        public UInt16 CertificatePayloadSize { get; set; }
        /// <summary>
        /// Signature
        /// </summary>
        public Byte[] Signature { get; set; }
        /// <summary>
        /// Serial number
        /// </summary>
        public UInt32 SerialNumber { get; set; }
        /// <summary>
        /// Public key type
        /// </summary>
        public KeyType PublicKeyType { get; set; }
        /// <summary>
        /// Public key
        /// </summary>
        public Byte[] PublicKey { get; set; }
    }
}
