/*
 * Masks over a 64-bit supported-states field; apart from None and NonConnectableAdvertisingState,
 * each mask spans several bits.
 */
using System;

namespace Syvonor.Communication.Base.HCI
{
    [Flags]
    public enum LeSupportedStates : ulong
    {
        None                                  = 0L,
        /// <summary>
        /// HasFlag needs every bit of a mask: a value of 0x80000 fails
        /// HasFlag(ScannableAdvertisingState) (0x280000) yet shares a bit with it, so use (value
        /// &amp; mask) != 0 for any-bit tests.
        /// </summary>
        ScannableAdvertisingState             = 0x0000000000280000L,
        ConnectableAdvertisingState           = 0x0000004900000000L,
        NonConnectableAdvertisingState        = 0x0000000000100000L,
        HighDutyCycleDirectedAdvertisingState = 0x0000003200000000L,
        LowDutyCycleDirectedAdvertisingState  = 0x00000124E0000000L,
        ActiveScanningState                   = 0x000000008A800000L,
        PassiveScanningState                  = 0x0000000045400000L,
        InitiatingState                       = 0x0000020710C00000L,
        ConnectionStateMasterRole             = 0x0000003813080000L,
        ConnectionStateSlaveRole              = 0x000003C00C300000L,
    }
}
