/*
 * Pairing failure reasons 0x01 to 0x0e, plus aliases that reuse the same byte values.
 */
namespace Syvonor.Communication.Base.SMP
{
    /// <summary>
    /// Values match the reason byte of a pairing failed packet; NoError is local only.
    /// </summary>
    public enum SmpErrorCode: byte
    {
        NoError = 0x00,
        PasskeyEntryFailed = 0x01,
        OobNotAvailable = 0x02,
        AuthenticationRequirements = 0x03,
        ConfirmValueFailed = 0x04,
        PairingNotSupported = 0x05,
        EncryptionKeySize = 0x06,
        CommandNotSupported = 0x07,
        UnspecifiedReason = 0x08,
        RepeatedAttempts = 0x09,
        InvalidParameters = 0x0a,
        DHKeyCheckFailed = 0x0b,
        NumericComparisonFailed = 0x0c,
        PairingInProgress = 0x0d,
        /// <summary>
        /// Bytes above 0x0e still cast to this type but match no name.
        /// </summary>
        CrossTransportKeyDerivationGeneration = 0x0e,
        /// <summary>
        /// Success and NoError are both 0, so a zero byte matches either name.
        /// </summary>
        Success = NoError,
        /// <summary>
        /// Differs from DHKeyCheckFailed only in casing; both are 0x0b.
        /// </summary>
        DhKeyCheckFailed = DHKeyCheckFailed,
        CrossTransportKeyDerivationGenerationNotAllowed = CrossTransportKeyDerivationGeneration
    }
}
