/*
 * Status values returned by every API call. The mapper either takes a code from a header-only
 * reply by negating it, or sets one locally: ERROR for a missing or short reply, the ERR_SIZE_
 * values for rejected arguments, and EXCEPTION for caught exceptions.
 */
namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Error messages
    /// </summary>
    public enum NLWSMRetStatus
    {
        UNDEFINED = -1,
        SUCCESS = 0,
        ERROR = 1,
        ERR_PARAMETER = 2,
        ERR_SEQUENCING = 3,
        ERR_SYNTAX = 4,
        ERR_SIGNATURE = 5,
        ERR_DATA_FORMAT = 6,
        ERR_DATA_SIZE = 7,
        ERR_DECRYPTION = 8,
        ERR_WRAPPING = 9,
        ERR_INVALID_CERT_ID = 10,
        ERR_GEN_MAC_TAG = 11,
        ERR_GEN_SIGNATURE = 12,
        ERR_NO_INSTALLED_CERT = 13,
        ERR_INCORRECT_UNLOCK_CODE = 14,
        ERR_KEY_MISSING = 15,
        ERR_KEY_EXISTS = 16,
        ERR_AUDIT_TOKEN = 17,
        ERR_SIZE_RSADATA = 18,
        ERR_SIZE_ECCDATA = 19,
        ERR_SIZE_UNLOCKCODE = 20,
        ERR_SIZE_CLAMSHELLKEY = 21,
        NUM_STATUS = 22,
        EXCEPTION = 23
    };
}
