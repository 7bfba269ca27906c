/*
 * Bit flags for connection creation; Default turns on only NegotiateAttMtuSize.
 */
using System;

namespace Syvonor.HCI
{
    [Flags]
    public enum CreateConnectionFlags
    {
        None = 0,
        NegotiateAttMtuSize = 1,
        HighPriorityConnection = 2,
        ThrottleEvents = 4,
        Default = NegotiateAttMtuSize,
    }
}
