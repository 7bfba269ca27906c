using System;

namespace Syvonor.Communication.Base.HCI
{
    /// <summary>
    /// ACL Broadcast Host flags.
    /// </summary>
    [Flags]
    public enum AclBroadcastHostFlag : byte
    {
        /// <summary>
        /// No broadcasting.
        /// </summary>
        NoBroadcast = 0x00,

        /// <summary>
        /// The packet has been sent using active slave broadcast.
        /// </summary>
        ActiveSlaveBroadcast = 0x01,

        /// <summary>
        /// Reserved for future use.
        /// </summary>
        Reserved1 = 0x02,

        /// <summary>
        /// Reserved for future use.
        /// </summary>
        Reserved2 = 0x03
    }
}
