/*
 * Numbers the certificate slots that callers pass as ids 1 to 4.
 */
namespace Privevex.NLWSMAPI
{
    public enum CertificateContent
    {
        Undefined = 0,
        DeviceSpecific_RSA = 1,
        DeviceSpecific_ECC = 2,
        HCP_RSA = 3,
        HCP_ECC = 4
    }
}
