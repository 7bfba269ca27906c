/*
 * Outcome of receiving channel data: success, an oversized SDU, or no receive credits left.
 */
#nullable enable

namespace Syvonor.CPD.Device.COC
{
    public enum CoCReceiveStatus
    {
        Success,

        DataTooBig,

        OutOfReceiverCredits,
    }
}
