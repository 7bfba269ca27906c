using System;

namespace Syvonor.HCI.Domain
{
    /// <summary>
    /// Indicates if BC flag sent by the peer device. This will affect the generated HCI event.
    /// Defined by BC_Flag in Volume 4, Part E section 5.4.2.
    /// </summary>
    [Flags]
    enum AclBroadcastControllerFlag : byte
    {
        /// <summary>
        /// A zero value in a Flags enum, so HasFlag always returns true for it; compare for
        /// equality instead.
        /// </summary>
        PointToPoint                            = 0x00,
        /// <summary>
        /// Values 0x01 and 0x03 share bit 0, so checking one of them with HasFlag also matches the
        /// other; compare the whole value.
        /// </summary>
        BR_EDR_PacketReceivedAsSlaveNotInParkState = 0x01,
        BR_EDR_PacketReceivedAsSlaveInParkState = 0x03,
    }
}
