namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Certificate type
    /// </summary>
    public enum CertificateType
    {
        /// <summary>
        /// Cast straight from byte 1 of the certificate, so other values pass through unnamed.
        /// </summary>
        Undefined = 0,
        DeviceSpecific = 1,
        HCPSpecific = 2
    }
}
