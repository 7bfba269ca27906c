using System.Collections.Generic;

namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Interfacet for the API
    /// </summary>
    public interface INLWSMAPI
    {
        /// <summary>
        /// Use this method to to pass a clamshell key to the Secure key storage to unlock all functionality requiring the clamshell key.
        /// </summary>
        /// <param name="certificateId">The functionality to unlock in the range [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="vendorId">Identity of the vendor that generated the clamshell key - range[0-255]</param>
        /// <param name="clamshellKey">Clamshell key as a byte array</param>
        /// <returns></returns>
        NLWSMRetStatus CheckUnlockCode(byte certificateId, byte vendorId, byte[] clamshellKey);
        /// <summary>
        /// Use this method to get a certificate
        /// </summary>
        /// <param name="certificateId">The certificate that is to be ussed [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="certificate">ICertificate</param>
        /// <returns></returns>
        NLWSMRetStatus GetCertificate(byte certificateId, out INLWSMCertificate certificate);
        /// <summary>
        /// Use this method to get the firmware version from the security manager
        /// </summary>
        /// <param name="majorVersion"></param>
        /// <param name="minorVersion"></param>
        /// <returns></returns>
        NLWSMRetStatus GetFirmwareVersion(out byte majorVersion, out byte minorVersion);
        /// <summary>
        /// Use this method to get a list of the installed certificates
        /// </summary>
        /// <param name="certificateIds">List of CertificateContent(Undefined = 0, specificRsa = 1, specificEcc = 2, hcpRsa = 3, hcpEcc = 4)</param>
        /// <returns></returns>
        NLWSMRetStatus GetInstalledCertificates(out List<CertificateContent> certificateIds);
        /// <summary>
        /// Use this method to do a ECC256 signing
        /// </summary>
        /// <param name="certificateId">The certificate that is to be ussed [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="eccData">32 byte hash</param>
        /// <param name="unlockCode">33 byte unlock codes</param>
        /// <param name="signature">The signiture</param>
        /// <returns></returns>
        NLWSMRetStatus EccSign(byte certificateId, byte[] eccData, byte[] unlockCode, out byte[] signature);
        /// <summary>
        /// Use this method to do a RSA2048 decryption
        /// </summary>
        /// <param name="certificateId">The certificate to be used [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="encryptedMacKeyAndData">256 byte encrypted data</param>
        /// <param name="unlockCode">33 byte unlock code</param>
        /// <param name="decryptedData">RSADataDecrypted containing the decrypted data and the mac tage</param>
        /// <returns></returns>
        NLWSMRetStatus RsaDecrypt(byte certificateId, byte[] encryptedMacKeyAndData, byte[] unlockCode, out NLWSMRSADataDecrypted decryptedData);
        /// <summary>
        /// Use this method to do a ECC256 signing. The certificateId 2 (specificEcc) is always used. This uses the same certificate as the 
        /// certificate that are used to flash the controller.
        /// </summary>
        /// <param name="eccData">32 byte ecc data</param>
        /// <param name="signature"> 64 byte signature</param>
        /// <returns></returns>
        NLWSMRetStatus EccSign(byte[] eccData, out byte[] signature);
        /// <summary>
        /// Use this method to do a RSA2048 decryption. The certificateId 1 (specificRsa) is always used. This uses the same certificate as the 
        /// certificate that are used to flash the controller.
        /// </summary>
        /// <param name="encryptedMacKeyAndData">256 byte encrypted data</param>
        /// <param name="decryptedData">RSADataDecrypted containing the decrypted data and the mac tage</param>
        /// <returns></returns>
        NLWSMRetStatus RsaDecrypt(byte[] encryptedMacKeyAndData, out NLWSMRSADataDecrypted decryptedData);
        /// <summary>
        /// Use this method to get the firmware version from the security manager as a string. The string i build as majorversion.minorversion
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        NLWSMRetStatus GetFirmwareVersion(out string version);
        /// <summary>
        /// Use this method to get a certificate as a List<byte>
        /// </summary>
        /// <param name="certificateId">The certificate to be used [specificRsa(1), specificEcc(2), hcpRsa(3), hcpEcc(4)]</param>
        /// <param name="certificate">List<byte></param>
        /// <returns></returns>
        NLWSMRetStatus GetCertificate(byte certificateId, out List<byte> certificate);
    }
}
