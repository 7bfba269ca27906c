namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Signature type
    /// </summary>
    public enum SignatureType
    {
        /// <summary>
        /// Cast directly from byte 2 of the certificate.
        /// </summary>
        UNDEFINED = 0,
        RSA2048 = 1,
        ECC256 = 2
    }
}
