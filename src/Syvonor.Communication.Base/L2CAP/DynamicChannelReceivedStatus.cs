/*
 * Outcome of receiving on a dynamic channel: 0 is success, 1 and 2 are failures.
 */
namespace Syvonor.Communication.Base.L2CAP
{
    public enum DynamicChannelReceivedStatus
    {
        Success = 0,

        DataTooBig = 1,

        OutOfReceiverCredits = 2
    }
}
