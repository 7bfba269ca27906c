/*
 * Turns each API call into a security manager command frame, sends it through NLWSMCommunication
 * and decodes the reply. Each method validates argument sizes, builds a payload, prefixes the
 * four-byte header from AddSMCommandAndMethod, calls GetData, then lets CheckForError turn a
 * missing or header-only reply into a status before reading fields at fixed offsets. For signing,
 * decryption and certificate reads, a successful reply of unexpected length still returns SUCCESS
 * with the out value left null or empty. Exceptions during the exchange are traced and returned as
 * EXCEPTION. NLWSMCertificate reuses the size constants here.
 */
using System;
using Syvonor.HCI;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;

namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Mapper, internal
    /// </summary>
    class NLWSMMapper
    {
        NLWSMCommunication _com;
        public NLWSMMapper(ICommunicator communicator)
        {
            if(_com == null)
            {
                _com = new NLWSMCommunication(communicator);
            }
        }

        //Data size defines
        internal static readonly int HeaderSize = 4;
        /// <summary>
        /// These are payload sizes in bytes. Every reply begins with HeaderSize (4) bytes, so reply
        /// lengths are checked as 4 plus these values.
        /// </summary>
        internal static readonly int ClamshellKeySize = 32;
        internal static readonly int EccDataSize = 32;
        internal static readonly int MacTagSize = 32;
        internal static readonly int UnlockCodeSize = 33;
        /// <summary>
        /// A decryption reply carries MacTagSize plus this many bytes after the header: 4 + 32 +
        /// 174 = 210 in total.
        /// </summary>
        internal static readonly int RSADecryptedDataSize = 174;
        internal static readonly int BytesPrCertificateSize = 4;
        internal static readonly int EncryptedMacKeyAndDataSize = 256;
        /// <summary>
        /// These are whole certificate lengths. NLWSMCertificate picks its ECC or RSA layout by
        /// matching them exactly.
        /// </summary>
        internal static readonly int EccCertificateSize = 139;
        internal static readonly int RSACertificateSize = 523;
        internal static readonly int EccSignatureSize = 64;
        /// <summary>
        /// These are the command ids sent as the first two header bytes. AddSMCommandAndMethod
        /// writes the same number for each name.
        /// </summary>
        enum NLWSMFunctionName : byte
        {
            GetFirmwareVersion = 1,
            GetInstalledCertificates = 2,
            GetCertificate = 3,
            RsaDecrypt = 4,
            EccSign = 5,
            CheckUnlockCode = 6
        }

        internal NLWSMRetStatus CheckUnlockCode(byte certificateId, byte vendorId, byte[] clamshellKey)
        {
            // The key size is checked before anything is sent, so a null key or one that is not 32
            // bytes never reaches the device.
            if (clamshellKey == null) return NLWSMRetStatus.ERR_SIZE_CLAMSHELLKEY;
            if (clamshellKey.Length != ClamshellKeySize) return NLWSMRetStatus.ERR_SIZE_CLAMSHELLKEY;
            try
            {
                byte[] returnValue;
                List<byte> data = new List<byte>();
                // The payload is the certificate id, the vendor id, then the 32 key bytes: 34
                // bytes, making a 38-byte frame.
                data.Add(certificateId);
                data.Add(vendorId);
                data.AddRange(clamshellKey);
                returnValue = _com.GetData(AddSMCommandAndMethod(NLWSMFunctionName.CheckUnlockCode, data));
                NLWSMRetStatus res = CheckForError(returnValue);
                if (res != NLWSMRetStatus.SUCCESS) return res;
                // The device confirms the key by putting 1 in the first byte after the header; any
                // other value falls through to ERROR. On a header-only reply, a nonzero result is
                // returned by CheckForError, and a zero result makes this index throw, giving
                // EXCEPTION.
                if (returnValue[NLWSMMapper.HeaderSize] == 1) return NLWSMRetStatus.SUCCESS;
            }
            catch(Exception e)
            {
                Trace.WriteLine("NLWSMMapper.CheckUnlockCode: " + e);
                return NLWSMRetStatus.EXCEPTION;
            }
            return NLWSMRetStatus.ERROR;
        }
        internal NLWSMRetStatus EccSign(byte certificateId, byte[] eccData, byte[] unlockCode, out byte[] signature)
        {
            signature = null;
            try
            {
                if (eccData == null) return NLWSMRetStatus.ERR_SIZE_ECCDATA;
                if (eccData.Length != EccDataSize) return NLWSMRetStatus.ERR_SIZE_ECCDATA;
                // Certificates 3 and 4 require an unlock code. For other ids the code is optional
                // and, when null, is left out of the payload.
                if ((unlockCode == null && certificateId == 3) || (unlockCode == null && certificateId == 4)) return NLWSMRetStatus.ERR_SIZE_UNLOCKCODE;
                List<byte> data = new List<byte>();
                data.Add(certificateId);
                data.AddRange(eccData);
                // An unlock code, when given, must be 33 bytes, so the payload is 33 bytes without
                // it and 66 with it.
                if (unlockCode != null)
                {
                    if (unlockCode.Length != UnlockCodeSize) return NLWSMRetStatus.ERR_SIZE_UNLOCKCODE;
                    data.AddRange(unlockCode);
                }
                byte[] returnValue = _com.GetData(AddSMCommandAndMethod(NLWSMFunctionName.EccSign, data));
                NLWSMRetStatus res = CheckForError(returnValue);
                if (res != NLWSMRetStatus.SUCCESS) return res;
                // Only a reply of exactly 68 bytes (header plus 64) fills the signature. Any other
                // longer reply returns SUCCESS with signature null.
                if (returnValue.Length == NLWSMMapper.HeaderSize + NLWSMMapper.EccSignatureSize)
                {
                    signature = new byte[NLWSMMapper.EccSignatureSize];
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize, signature, 0, EccSignatureSize);
                }

                return NLWSMRetStatus.SUCCESS;
            }catch(Exception e)
            {
                Trace.WriteLine("NLWSMMapper.EccSign: " + e);
                return NLWSMRetStatus.EXCEPTION;
            }
        }
        internal NLWSMRetStatus GetCertificate(byte certificateId, out INLWSMCertificate certificate)
        {
            certificate = null;
            List<byte> data = new List<byte>();
            data.Add(certificateId);
            try
            {
                byte[] returnValue = _com.GetData(AddSMCommandAndMethod(NLWSMFunctionName.GetCertificate, data));
                NLWSMRetStatus res = CheckForError(returnValue);
                if (res != NLWSMRetStatus.SUCCESS) return res;
                // The reply length decides the layout: 527 bytes means an RSA certificate and 143
                // an ECC one. In each case the header is stripped and the rest parsed. Other
                // lengths return SUCCESS with certificate null.
                if(returnValue.Length == NLWSMMapper.HeaderSize + NLWSMMapper.RSACertificateSize)
                {
                    byte[] cert = new byte[NLWSMMapper.RSACertificateSize];
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize, cert, 0, returnValue.Length - NLWSMMapper.HeaderSize);
                    certificate = new NLWSMCertificate(cert);
                }
                if(returnValue.Length == NLWSMMapper.HeaderSize + NLWSMMapper.EccCertificateSize)
                {
                    byte[] cert = new byte[NLWSMMapper.EccCertificateSize];
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize, cert, 0, returnValue.Length - NLWSMMapper.HeaderSize);
                    certificate = new NLWSMCertificate(cert);
                }
                return NLWSMRetStatus.SUCCESS;
            }catch(Exception e)
            {
                Trace.WriteLine("NLWSMMapper.GetCertificate: " + e);
                return NLWSMRetStatus.EXCEPTION;
            }
        }
        internal NLWSMRetStatus GetFirmwareVersion(out byte majorVersion, out byte minorVersion)
        {
            try
            {
                List<byte> data = new List<byte>();
                byte[] returnValue = _com.GetData(AddSMCommandAndMethod(NLWSMFunctionName.GetFirmwareVersion, data));
                // The out values are zeroed before the status check so they read 0 on error
                // returns. The catch does the same because GetData can throw before this point.
                majorVersion = 0;
                minorVersion = 0;
                NLWSMRetStatus res = CheckForError(returnValue);
                if (res != NLWSMRetStatus.SUCCESS) return res;
                // Major and minor are the first two payload bytes. A five-byte reply passes
                // CheckForError but throws here and becomes EXCEPTION.
                majorVersion = returnValue[4];
                minorVersion = returnValue[5];
                return NLWSMRetStatus.SUCCESS;
            }catch(Exception e)
            {
                Trace.WriteLine("NLWSMMapper.GetFirmwareVersion: " + e);
                majorVersion = 0;
                minorVersion = 0;
                return NLWSMRetStatus.EXCEPTION;
            }
        }
        internal NLWSMRetStatus GetInstalledCertificates(out List<CertificateContent> certificateIds)
        {
            // The list is created up front, so callers get an empty list rather than null on
            // errors and when nothing is installed.
            certificateIds = new List<CertificateContent>();
            List<byte> data = new List<byte>();
            try
            {
                byte[] returnValue = _com.GetData(AddSMCommandAndMethod(NLWSMFunctionName.GetInstalledCertificates, data));
                NLWSMRetStatus res = CheckForError(returnValue);
                if (res != NLWSMRetStatus.SUCCESS) return res;
                if (returnValue.Length >= NLWSMMapper.HeaderSize + NLWSMMapper.BytesPrCertificateSize)
                {
                    byte[] pubKeyStatus = new byte[returnValue.Length - NLWSMMapper.HeaderSize];
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize, pubKeyStatus, 0, returnValue.Length - NLWSMMapper.HeaderSize);
                    // BitArray numbers bits from the least significant bit of the first byte. Bit
                    // 0 is ignored, and bits 1 to 4 map to ids 1 to 4. For example, a first
                    // payload byte of 0x06 sets bits 1 and 2, giving DeviceSpecific_RSA and
                    // DeviceSpecific_ECC. Replies under eight bytes yield an empty list with
                    // SUCCESS.
                    BitArray bits = new BitArray(pubKeyStatus);
                    if (bits[1]) certificateIds.Add(CertificateContent.DeviceSpecific_RSA);
                    if (bits[2]) certificateIds.Add(CertificateContent.DeviceSpecific_ECC);
                    if (bits[3]) certificateIds.Add(CertificateContent.HCP_RSA);
                    if (bits[4]) certificateIds.Add(CertificateContent.HCP_ECC);

                }
                return NLWSMRetStatus.SUCCESS;
            }catch(Exception e)
            {
                Trace.WriteLine("NLWSMMapper.GetInstalledCertificates: " + e);
                return NLWSMRetStatus.EXCEPTION;
            }
        }
        internal NLWSMRetStatus RsaDecrypt(byte certificateId, byte[] encryptedMacKeyAndData, byte[] unlockCode, out NLWSMRSADataDecrypted decryptedData)
        {
            decryptedData = null;
            if (encryptedMacKeyAndData == null) return NLWSMRetStatus.ERR_SIZE_RSADATA;
            if (encryptedMacKeyAndData.Length != EncryptedMacKeyAndDataSize) return NLWSMRetStatus.ERR_SIZE_RSADATA;
            if ((unlockCode == null && certificateId == 3) || (unlockCode == null && certificateId == 4)) return NLWSMRetStatus.ERR_SIZE_UNLOCKCODE;
            List<byte> data = new List<byte>();
            data.Add(certificateId);
            // The payload is the certificate id and the 256 encrypted bytes, 257 in total, or 290
            // once a 33-byte unlock code is appended.
            data.AddRange(encryptedMacKeyAndData);
            try
            {
                if (unlockCode != null)
                {
                    if (unlockCode.Length != UnlockCodeSize) return NLWSMRetStatus.ERR_SIZE_UNLOCKCODE;
                    data.AddRange(unlockCode);
                }
                byte[] returnValue = _com.GetData(AddSMCommandAndMethod(NLWSMFunctionName.RsaDecrypt, data));
                NLWSMRetStatus res = CheckForError(returnValue);
                if (res != NLWSMRetStatus.SUCCESS) return res;
                // The reply must be exactly 210 bytes. The MAC tag comes first (bytes 4–35), then
                // the 174 decrypted bytes (36–209). Other lengths give SUCCESS with decryptedData
                // null.
                if(returnValue.Length == NLWSMMapper.HeaderSize + NLWSMMapper.MacTagSize + NLWSMMapper.RSADecryptedDataSize)
                {
                    byte[] decrypted = new byte[NLWSMMapper.RSADecryptedDataSize];
                    byte[] macTag = new byte[NLWSMMapper.MacTagSize];
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize, macTag, 0, macTag.Length);
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize + NLWSMMapper.MacTagSize, decrypted, 0, decrypted.Length);
                    decryptedData = new NLWSMRSADataDecrypted(decrypted, macTag);
                }
                return NLWSMRetStatus.SUCCESS;
            }catch(Exception e)
            {
                Trace.WriteLine("NLWSMMapper.RsaDecrypt: " + e);
                return NLWSMRetStatus.EXCEPTION;
            }
        }
        /// <summary>
        /// This runs the same exchange as the other GetCertificate overload but returns the
        /// certificate's raw bytes unparsed. Unknown reply lengths leave the list empty.
        /// </summary>
        internal NLWSMRetStatus GetCertificate(byte certificateId, out List<byte> certificate)
        {
            certificate = new List<byte>();
            List<byte> data = new List<byte>();
            data.Add(certificateId);
            try
            {
                byte[] returnValue = _com.GetData(AddSMCommandAndMethod(NLWSMFunctionName.GetCertificate, data));
                NLWSMRetStatus res = CheckForError(returnValue);
                if (res != NLWSMRetStatus.SUCCESS) return res;
                if (returnValue.Length == NLWSMMapper.HeaderSize + NLWSMMapper.RSACertificateSize)
                {
                    byte[] cert = new byte[NLWSMMapper.RSACertificateSize];
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize, cert, 0, returnValue.Length - NLWSMMapper.HeaderSize);
                    certificate.AddRange(cert);
                }
                if (returnValue.Length == NLWSMMapper.HeaderSize + NLWSMMapper.EccCertificateSize)
                {
                    byte[] cert = new byte[NLWSMMapper.EccCertificateSize];
                    Array.Copy(returnValue, NLWSMMapper.HeaderSize, cert, 0, returnValue.Length - NLWSMMapper.HeaderSize);
                    certificate.AddRange(cert);
                }
                return NLWSMRetStatus.SUCCESS;
            }
            catch (Exception e)
            {
                Trace.WriteLine("NLWSMMapper.GetCertificate: " + e);
                return NLWSMRetStatus.EXCEPTION;
            }
        }
        /// <summary>
        /// A null reply, or one shorter than the header, is ERROR. A header-only reply carries the
        /// device result as a signed 16-bit value at offset 2, which is negated to form the status.
        /// For example, 0xF2 0xFF reads as -14 on a little-endian host and becomes 14,
        /// ERR_INCORRECT_UNLOCK_CODE, while zero maps to SUCCESS. A longer reply is SUCCESS without
        /// its result bytes being read.
        /// </summary>
        private NLWSMRetStatus CheckForError(byte[] data)
        {
            if (data == null) return NLWSMRetStatus.ERROR;
            if (data.Length < NLWSMMapper.HeaderSize) return NLWSMRetStatus.ERROR;
            if (data.Length == NLWSMMapper.HeaderSize)
            {
                short res = BitConverter.ToInt16(data, 2);
                return (NLWSMRetStatus)(short)(res * -1);
            }
            return NLWSMRetStatus.SUCCESS;
        }
        /// <summary>
        /// The frame is a two-byte command id, a two-byte payload length, then the payload, each
        /// number in host byte order via BitConverter. For example, GetCertificate with id 1 on a
        /// little-endian host is 03 00 01 00 01.
        /// </summary>
        private byte[] AddSMCommandAndMethod(NLWSMFunctionName fname, List<byte> data)
        {
            List<byte> header = new List<byte>();
            switch (fname)
            {
                case NLWSMFunctionName.GetFirmwareVersion:
                    header.AddRange(ConvertUint16ToByteArray(1));
                    break;
                case NLWSMFunctionName.GetInstalledCertificates:
                    header.AddRange(ConvertUint16ToByteArray(2));
                    break;
                case NLWSMFunctionName.GetCertificate:
                    header.AddRange(ConvertUint16ToByteArray(3));
                    break;
                case NLWSMFunctionName.RsaDecrypt:
                    header.AddRange(ConvertUint16ToByteArray(4));
                    break;
                case NLWSMFunctionName.EccSign:
                    header.AddRange(ConvertUint16ToByteArray(5));
                    break;
                case NLWSMFunctionName.CheckUnlockCode:
                    header.AddRange(ConvertUint16ToByteArray(6));
                    break;
                // An unlisted name adds no id bytes, so the frame starts directly with the length.
                default:
                    break;
            }
            // The count is cast to 16 bits. The largest payload built here is 290 bytes.
            byte[] size = ConvertUint16ToByteArray((UInt16)data.Count);
            header.AddRange(size);

            List<byte> retValue = new List<byte>();
            retValue.AddRange(header.ToArray());
            retValue.AddRange(data.ToArray());
            return retValue.ToArray();
        }
        private byte[] ConvertUint16ToByteArray(UInt16 value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
