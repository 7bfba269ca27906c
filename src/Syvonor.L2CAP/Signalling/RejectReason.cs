/*
 * Two-byte reason codes for rejecting a signalling command.
 */
namespace Syvonor.L2CAP.Signalling
{
    internal enum RejectReason : ushort
    {
        CommandNotUnderstood = 0x0000,
        SignallingMTUExceeded = 0x0001,
        InvalidCIDInRequest = 0x0002
    }
}
