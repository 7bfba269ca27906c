namespace Syvonor.Communication.Base.L2CAP
{
    /// <summary>
    /// Fixed channel ids on LE links.
    /// </summary>
    public enum L2CapChannels : ushort
    {
        // ReSharper disable once UnusedMember.Global
        Att = 0x0004,
        // ReSharper disable once UnusedMember.Global
        Signalling = 0x0005,
        SecurityManager = 0x0006
    }

}
