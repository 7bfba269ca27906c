/*
 * Out-of-band data flag: 0 not present, 1 present; the default is not present.
 */
namespace Syvonor.Communication.Base.SMP
{
    public enum OobDataFlags:byte
    {
        OobAuthNotPresent = 0,
        OobAuthPresent = 1
    }
}
