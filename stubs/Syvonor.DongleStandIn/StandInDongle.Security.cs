// STAND-IN for the dongle's security module as Privevex.NLWSMAPI's NLWSMMapper talks to it through
// ICommunicator.SendSecurityManagerCommand. Packets are [16][length LE16][payload]; a request
// payload is [function LE16][argument length LE16][arguments], the answer [call id LE16 (the
// function)] [result LE16 = 0][data], an error answer the header alone with the status
// (NLWSMRetStatus) negated. Functions: 1 firmware version, 2 installed certificates, 3 certificate,
// 4 RSA-2048 decrypt, 5 ECC P-256 sign, 6 check unlock code. The module holds the device-specific
// RSA (id 1) and ECC (id 2) keys, made on first use and kept in the dongle file (smrsa: PKCS#8
// base64, smecc: private scalar hex; smversion: firmware major.minor, 1.0 when absent); the HCP
// certificates (3, 4) are not installed, and the unlock-code check always refuses (it is a
// licence-like check). Certificates are self-signed: [version 1][type 1 device-specific][signature
// type][0] [payload size LE16][signature][payload = serial LE32 (dongle serial mod 2^32), key type,
// public key] with ECDSA-SHA256 (r||s) over the ECC payload and RSASSA-PKCS1-v1_5-SHA256 over the
// RSA payload (modulus big-endian, exponent 65537). RSA decrypt takes RSA-OAEP-SHA256 (MGF1-SHA256)
// of [MAC key 16][data 174] and answers [HMAC-SHA256(MAC key, data) 32][data 174].

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace Syvonor.DongleStandIn
{
    public partial class StandInDongle
    {
        // NLWSMRetStatus values the module answers with (negated).
        private const short ErrSyntax = 4;
        private const short ErrDataFormat = 6;
        private const short ErrDataSize = 7;
        private const short ErrDecryption = 8;
        private const short ErrInvalidCertId = 10;
        private const short ErrNoInstalledCert = 13;
        private const short ErrIncorrectUnlockCode = 14;

        private const byte DeviceRsa = 1;
        private const byte DeviceEcc = 2;
        private const byte HcpRsa = 3;
        private const byte HcpEcc = 4;
        private const int MacKeySize = 16;
        private const int DecryptedDataSize = 174;

        private static readonly X9ECParameters P256 = ECNamedCurveTable.GetByName("P-256");
        private static readonly ECDomainParameters P256Domain = new ECDomainParameters(P256.Curve, P256.G, P256.N, P256.H);

        private static readonly object SpareRsaKeyLock = new object();
        private static Task<RsaPrivateCrtKeyParameters> _spareRsaKey;

        private void SecurityModulePacket(byte[] packet)
        {
            if (packet.Length < 3)
                return;

            var payload = packet.Skip(3).Take(Le16(packet, 1)).ToArray();
            ushort function = payload.Length >= 2 ? Le16(payload, 0) : (ushort)0;
            byte[] data = null;
            short status = payload.Length < 4 || payload.Length < 4 + Le16(payload, 2)
                ? ErrDataSize
                : SecurityFunction(function, payload.Skip(4).Take(Le16(payload, 2)).ToArray(), out data);

            var answer = status == 0 ? Concat(function, (ushort)0, data) : Concat(function, (ushort)-status);
            Enqueue(Concat((byte)0x16, (ushort)answer.Length, answer));
        }

        private short SecurityFunction(ushort function, byte[] arguments, out byte[] data)
        {
            data = null;
            switch (function)
            {
                case 1:
                {
                    var version = VersionKey("smversion") ?? new Version(1, 0);
                    data = new[] { (byte)version.Major, (byte)version.Minor };
                    return 0;
                }

                case 2: // bit n set: certificate n installed
                    data = new byte[] { 1 << DeviceRsa | 1 << DeviceEcc, 0, 0, 0 };
                    return 0;

                case 3:
                {
                    if (arguments.Length != 1)
                        return ErrDataSize;
                    short check = CheckCertificate(arguments[0], DeviceRsa, HcpRsa);
                    if (check == ErrInvalidCertId)
                        check = CheckCertificate(arguments[0], DeviceEcc, HcpEcc);
                    if (check != 0)
                        return check;
                    data = arguments[0] == DeviceRsa ? RsaCertificate() : EccCertificate();
                    return 0;
                }

                case 4: // [id][256 encrypted][unlock code 33, optional]
                {
                    if (arguments.Length != 257 && arguments.Length != 290)
                        return ErrDataSize;
                    short check = CheckCertificate(arguments[0], DeviceRsa, HcpRsa);
                    return check != 0 ? check : RsaDecrypt(arguments.Skip(1).Take(256).ToArray(), out data);
                }

                case 5: // [id][32 hash][unlock code 33, optional]
                {
                    if (arguments.Length != 33 && arguments.Length != 66)
                        return ErrDataSize;
                    short check = CheckCertificate(arguments[0], DeviceEcc, HcpEcc);
                    if (check != 0)
                        return check;
                    data = EccSign(EccKey(), arguments.Skip(1).Take(32).ToArray());
                    return 0;
                }

                case 6: // [certificate id][vendor id][clamshell key 32]
                    return arguments.Length != 34 ? ErrDataSize : ErrIncorrectUnlockCode;

                default:
                    return ErrSyntax;
            }
        }

        /// <summary>
        /// 0 for the installed device certificate of a kind, not installed for the HCP one, invalid
        /// for any other id.
        /// </summary>
        private static short CheckCertificate(byte id, byte device, byte hcp)
        {
            return id == device ? (short)0 : id == hcp ? ErrNoInstalledCert : ErrInvalidCertId;
        }

        private short RsaDecrypt(byte[] encrypted, out byte[] data)
        {
            data = null;
            var cipher = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            cipher.Init(false, RsaKey());
            byte[] plain;
            try
            {
                plain = cipher.ProcessBlock(encrypted, 0, encrypted.Length);
            }
            catch (InvalidCipherTextException)
            {
                return ErrDecryption;
            }

            if (plain.Length != MacKeySize + DecryptedDataSize)
                return ErrDataFormat;

            var content = plain.Skip(MacKeySize).ToArray();
            using (var hmac = new HMACSHA256(plain.Take(MacKeySize).ToArray()))
                data = Concat(hmac.ComputeHash(content), content);
            return 0;
        }

        private byte[] RsaCertificate()
        {
            var key = RsaKey();
            var payload = Concat(CertificateSerial(), DeviceRsa, BigIntegers.AsUnsignedByteArray(256, key.Modulus));
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, key);
            signer.BlockUpdate(payload, 0, payload.Length);
            return Certificate(DeviceRsa, payload, signer.GenerateSignature());
        }

        private byte[] EccCertificate()
        {
            var key = EccKey();
            var q = P256Domain.G.Multiply(key.D).Normalize();
            var payload = Concat(CertificateSerial(), DeviceEcc, q.AffineXCoord.GetEncoded(), q.AffineYCoord.GetEncoded());
            using (var sha = SHA256.Create())
                return Certificate(DeviceEcc, payload, EccSign(key, sha.ComputeHash(payload)));
        }

        private static byte[] Certificate(byte signatureType, byte[] payload, byte[] signature)
        {
            return Concat((byte)1, (byte)1, signatureType, (byte)0, (ushort)payload.Length, signature, payload);
        }

        private byte[] CertificateSerial()
        {
            ulong.TryParse(_file["serial"], out var serial);
            return Concat((ushort)serial, (ushort)(serial >> 16));
        }

        private static byte[] EccSign(ECPrivateKeyParameters key, byte[] hash)
        {
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, key);
            var rs = signer.GenerateSignature(hash);
            return Concat(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
        }

        private RsaPrivateCrtKeyParameters RsaKey()
        {
            string saved = _file["smrsa"];
            if (saved != null)
                return (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(saved));

            Task<RsaPrivateCrtKeyParameters> made;
            lock (SpareRsaKeyLock)
            {
                made = _spareRsaKey ?? MakeRsaKey();
                _spareRsaKey = MakeRsaKey();
            }

            var key = made.Result;
            _file["smrsa"] = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetDerEncoded());
            SaveState();
            return key;
        }

        /// <summary>
        /// Making an RSA key takes a second or more, longer than the host waits for an answer, so a
        /// key is made ahead, in the background, for the next module that needs one.
        /// </summary>
        private static void PrepareRsaKey()
        {
            lock (SpareRsaKeyLock)
                _spareRsaKey = _spareRsaKey ?? MakeRsaKey();
        }

        private static Task<RsaPrivateCrtKeyParameters> MakeRsaKey()
        {
            return Task.Run(() =>
            {
                var generator = new RsaKeyPairGenerator();
                generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), 2048, 80));
                return (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private;
            });
        }

        private ECPrivateKeyParameters EccKey()
        {
            string saved = _file["smecc"];
            if (saved != null)
                return new ECPrivateKeyParameters(new BigInteger(saved, 16), P256Domain);

            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(P256Domain, new SecureRandom()));
            var key = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
            _file["smecc"] = key.D.ToString(16);
            SaveState();
            return key;
        }

        /// <summary>
        /// AES-128 of one block (key and block most significant byte first, as the Bluetooth e()).
        /// </summary>
        internal static byte[] Aes128(byte[] key, byte[] block)
        {
            var aes = new AesEngine();
            aes.Init(true, new KeyParameter(key));
            var output = new byte[16];
            aes.ProcessBlock(block, 0, output, 0);
            return output;
        }
    }
}
