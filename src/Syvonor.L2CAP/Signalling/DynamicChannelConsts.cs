/*
 * Size and credit limits for dynamic channels; 65,535 equals ushort.MaxValue.
 */
namespace Syvonor.L2CAP.Signalling
{
    public static class DynamicChannelConsts
    {
        public const ushort MinSduSize = 23;
        public const ushort MinPduSize = 23;
        public const ushort MaxAllowedCredits = 65_535;
    }
}
