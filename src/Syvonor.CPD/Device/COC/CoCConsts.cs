/*
 * Holds the SDU size bounds and the credit ceiling; both maxima equal ushort.MaxValue.
 */
#nullable enable

namespace Syvonor.CPD.Device.COC
{
    public static class CoCConsts
    {
        public const ushort MinSduSize = 23;

        public const ushort MaxSduSize = 65535;

        public const ushort MaxAllowedCredits = 65535;
    }
}
