namespace Syvonor.Core.Domain
{
    /// <summary>
    /// The value is the leading byte of a packet on the transport. SMCommand sits apart from the
    /// 0x01–0x04 range.
    /// </summary>
    public enum HciPacketType : byte
    {
        None = 0x00,
        Command = 0x01,
        ACLData = 0x02,
        SynchronousData = 0x03,
        Event = 0x04,
        SMCommand = 0x16,

        // Other names callers use for the same values.
        AclData = ACLData,
        Data = ACLData,
        SecurityManager = SMCommand
    }
}
