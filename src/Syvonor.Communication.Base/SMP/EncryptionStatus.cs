/*
 * Encryption on is 0 and off is 1, so the default value is On, also named Success.
 */
namespace Syvonor.Communication.Base.SMP
{
    public enum EncryptionStatus : byte
    {
        LlEncryptionOn = 0,
        LlEncryptionOff = 1,
        Failed = LlEncryptionOff,
        On = LlEncryptionOn,
        Off = LlEncryptionOff,
        Success = LlEncryptionOn
    }
}
