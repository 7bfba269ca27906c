using Syvonor.HCI;
using System.Collections.Generic;

namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Use this class when interfacing with the API
    /// </summary>
    public class NLWSMAPI : INLWSMAPI
    {

        /// <summary>
        /// Created once per instance and every call delegates to it; the internal parameterless
        /// constructor leaves it null, so any call on such an instance throws
        /// NullReferenceException.
        /// </summary>
        NLWSMMapper _mapper;
        internal NLWSMAPI()
        {

        }

        /// <summary>
        /// use this constructor to create an instance of the API
        /// </summary>
        /// <param name="communicator">The mentioned communicatior is unique for every controller type.</param>
        public NLWSMAPI(Syvonor.HCI.ICommunicator communicator)
        {
            // The field is always null at this point, so the check always passes and one mapper is
            // made per API instance.
            if(_mapper == null)
            {
                _mapper = new NLWSMMapper(communicator);
            }
        }

        /// <summary>
        /// Use this method to to pass a clamshell key to the Secure key storage to unlock all functionality requiring the clamshell key.
        /// </summary>
        /// <param name="certificateId">The functionality to unlock in the range [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="vendorId">Identity of the vendor that generated the clamshell key - range[0-255]</param>
        /// <param name="clamshellKey">Clamshell key as a byte array</param>
        /// <returns></returns>
        public NLWSMRetStatus CheckUnlockCode(byte certificateId, byte vendorId, byte[] clamshellKey)
        {
            // All validation and status mapping happen in the mapper; this method only forwards.
            return _mapper.CheckUnlockCode(certificateId, vendorId, clamshellKey);
        }
        
        /// <summary>
        /// Use this method to do a ECC256 signing
        /// </summary>
        /// <param name="certificateId">The certificate that is to be ussed [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="eccData">32 byte hash</param>
        /// <param name="unlockCode">33 byte unlock codes</param>
        /// <param name="signature">The signiture</param>
        /// <returns></returns>
        public NLWSMRetStatus EccSign(byte certificateId, byte[] eccData, byte[] unlockCode, out byte[] signature)
        {
            // For certificate ids 3 and 4 a null unlock code is rejected before anything is sent;
            // for 1 and 2 it may be null.
            return _mapper.EccSign(certificateId, eccData, unlockCode, out signature);
        }

        /// <summary>
        /// Use this method to get a certificate
        /// </summary>
        /// <param name="certificateId">The certificate that is to be ussed [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="certificate">ICertificate</param>
        /// <returns></returns>
        public NLWSMRetStatus GetCertificate(byte certificateId, out INLWSMCertificate certificate)
        {
            // Certificate stays null on SUCCESS when the reply length matches neither the RSA nor
            // the ECC certificate size.
            return _mapper.GetCertificate(certificateId, out certificate);
        }

        /// <summary>
        /// Use this method to get the firmware version from the security manager
        /// </summary>
        /// <param name="majorVersion"></param>
        /// <param name="minorVersion"></param>
        /// <returns></returns>
        public NLWSMRetStatus GetFirmwareVersion(out byte majorVersion, out byte minorVersion)
        {
            // Both outputs are 0 whenever the status is not SUCCESS.
            return _mapper.GetFirmwareVersion(out majorVersion, out minorVersion);
        }

        /// <summary>
        /// Use this method to get a list of the installed certificates
        /// </summary>
        /// <param name="certificateIds">List of CertificateContent(Undefined = 0, specificRsa = 1, specificEcc = 2, hcpRsa = 3, hcpEcc = 4)</param>
        /// <returns></returns>
        public NLWSMRetStatus GetInstalledCertificates(out List<Privevex.NLWSMAPI.CertificateContent> certificateIds)
        {
            // The list is never null; it is empty on error or when the reply is shorter than the
            // header plus four status bytes.
            return _mapper.GetInstalledCertificates(out certificateIds);
        }

        /// <summary>
        /// Use this method to do a RSA2048 decryption
        /// </summary>
        /// <param name="certificateId">The certificate to be used [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="encryptedMacKeyAndData">256 byte encrypted data</param>
        /// <param name="unlockCode">33 byte unlock code</param>
        /// <param name="decryptedData">RSADataDecrypted containing the decrypted data and the mac tage</param>
        /// <returns></returns>
        public NLWSMRetStatus RsaDecrypt(byte certificateId, byte[] encryptedMacKeyAndData, byte[] unlockCode, out NLWSMRSADataDecrypted decryptedData)
        {
            // On SUCCESS decryptedData can still be null if the reply length is not 4 + 32 + 174 =
            // 210 bytes.
            return _mapper.RsaDecrypt(certificateId, encryptedMacKeyAndData, unlockCode, out decryptedData);
        }

        /// <summary>
        /// Use this method to do a ECC256 signing. The certificateId 2 (specificEcc) is always used. This uses the same certificate as the 
        /// certificate that are used to flash the controller.
        /// </summary>
        /// <param name="eccData">32 byte ecc data</param>
        /// <param name="signature"> 64 byte signature</param>
        /// <returns></returns>
        public NLWSMRetStatus EccSign(byte[] eccData, out byte[] signature)
        {
            // A null unlock code is accepted here only because id 2 is not one of the ids (3, 4)
            // that demand one.
            return _mapper.EccSign(2, eccData, null, out signature);
        }


        /// <summary>
        /// Use this method to do a RSA2048 decryption. The certificateId 1 (specificRsa) is always used. This uses the same certificate as the 
        /// certificate that are used to flash the controller.
        /// </summary>
        /// <param name="encryptedMacKeyAndData">256 byte encrypted data</param>
        /// <param name="decryptedData">RSADataDecrypted containing the decrypted data and the mac tage</param>
        /// <returns></returns>
        public NLWSMRetStatus RsaDecrypt(byte[] encryptedMacKeyAndData, out NLWSMRSADataDecrypted decryptedData)
        {
            // Id 1 is likewise exempt from the unlock code requirement, so null is passed.
            return _mapper.RsaDecrypt(1, encryptedMacKeyAndData, null, out decryptedData);
        }

        /// <summary>
        /// Use this method to get the firmware version from the security manager as a string. The string i build as majorversion.minorversion
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public NLWSMRetStatus GetFirmwareVersion(out string version)
        {
            // Set before the call so the out parameter holds an empty string on any failure.
            version = "";
            byte majorVersion, minorVersion;
            NLWSMRetStatus ret = _mapper.GetFirmwareVersion(out majorVersion, out minorVersion);
            if(ret == NLWSMRetStatus.SUCCESS)
            {
                // Each byte prints in decimal, so major 1 and minor 10 give "1.10".
                version = majorVersion.ToString() + "." + minorVersion.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Use this method to get a certificate as a List<byte>
        /// </summary>
        /// <param name="certificateId">The certificate to be used [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="certificate">List<byte></param>
        /// <returns></returns>
        public NLWSMRetStatus GetCertificate(byte certificateId, out List<byte> certificate)
        {
            // The list is empty on SUCCESS when the reply length matches neither certificate size.
            return _mapper.GetCertificate(certificateId, out certificate);
        }
    }
}
