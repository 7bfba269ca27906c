/*
 * Names each Security Manager packet type by the single byte that identifies it on the wire,
 * because the enum is byte-backed. Values run from 0x01 to 0x0e, plus None at zero.
 */
namespace Syvonor.SMP.Domain
{
    /// <summary>
    /// Security Manager packet opcode
    /// </summary>
    public enum SmpOpcode : byte
    {
        /// <summary>
        /// Zero is kept outside the numbered packet kinds, so it can mark an absent or unset
        /// opcode.
        /// </summary>
        None = 0x00,
        PairingRequest = 0x01,
        PairingResponse = 0x02,
        PairingConfirm = 0x03,
        PairingRandom = 0x04,
        PairingFailed = 0x05,
        EncryptionInformation = 0x06,
        MasterIdentification = 0x07,
        IdentityInformation = 0x08,
        IdentityAddressInformation = 0x09,
        SigningInformation = 0x0a,
        SecurityRequest = 0x0b,
        PairingPublicKey = 0x0c,
        PairingDhKeyCheck = 0x0d,
        PairingKeypressNotification = 0x0e,
    }
}
