/*
 * Bonded equals JustWorks, so the two cannot be told apart.
 */
namespace Syvonor.Communication.Base.SMP
{
    public enum PairingVerificationMethod
    {
        None,
        JustWorks,
        PasskeyEntry,
        OutOfBand,
        Bonded = JustWorks
    }
}
