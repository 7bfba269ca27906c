/*
 * Single-byte ATT error codes; each exception in Exceptions.Response passes one fixed member of
 * this enum to its base constructor.
 */
namespace Syvonor.ATT {
    public enum AttErrorCode : byte {
        NoError                       = 0x00,
        /// <summary>
        /// Aliases share a value, so Success equals NoError and Enum.ToString may print either
        /// name; compare values, not names.
        /// </summary>
        Success                       = NoError,
        InvalidHandle                 = 0x01,
        ReadNotPermitted              = 0x02,
        WriteNotPermitted             = 0x03,
        InvalidPDU                    = 0x04,
        InvalidPdu                    = InvalidPDU,
        InsufficientAuthentication    = 0x05,
        RequestNotSupported           = 0x06,
        InvalidOffset                 = 0x07,
        InsufficientAuthorization     = 0x08,
        PrepareQueueFull              = 0x09,
        AttributeNotFound             = 0x0A,
        AttributeTooLong              = 0x0B,
        AttributeNotLong              = AttributeTooLong,
        InsufficientEncryptionKeySize = 0x0C,
        InvalidAttributeValueLength   = 0x0D,
        InvalidAttributeLength        = InvalidAttributeValueLength,
        UnlikelyError                 = 0x0E,
        InsufficientEncryption        = 0x0F,
        UnsupportedGroupType          = 0x10,
        InsufficientResources         = 0x11,
        DatabaseOutOfSync             = 0x12,
        ValueNotAllowed               = 0x13,
        /// <summary>
        /// Codes jump from 0x13 to 0x85, so the members do not form a contiguous range that could
        /// index an array.
        /// </summary>
        CommandCanceled               = 0x85
    }
}
