namespace Syvonor.Communication.Base
{
    /// <summary>
    /// Bit count used when a channel map is formatted.
    /// </summary>
    public static class AfhConsts
    {
        public static readonly int ChannelCount = 37;
    }
}
