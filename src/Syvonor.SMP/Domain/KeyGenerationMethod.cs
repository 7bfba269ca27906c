/*
 * Lists the ways pairing keys can be generated, from JustWorks to out-of-band variants.
 */
namespace Syvonor.SMP.Domain
{
    public enum KeyGenerationMethod
    {
        JustWorks = 0,
        PasskeyEntry = 1,
        PasskeyDisplay = 2,
        PasskeyConfirm = 3,
        LeSCOutOfBand = 4,
        LegacyOutOfBand = 5
    }
}
