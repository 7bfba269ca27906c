/*
 * ACL boundary flags; None equals FirstPacket (0), and Complete (3) contains both other bits, so
 * compare with == rather than HasFlag.
 */
using System;

namespace Syvonor.Communication.Base.L2CAP
{
    [Flags]
    public enum AclPacketBoundaryFlags : byte
    {
        None = 0,
        FirstPacket = 0b00,
        ContinuingFragment = 0b01,
        FirstAutomaticallyPacket = 0b10,
        Complete = 0b11
    }
}
