/*
 * Answers an incoming channel request: AcceptConnection builds the channel from local channel
 * data, RejectConnection gives a result code.
 */
using Syvonor.Communication.Base.L2CAP.Response;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IDynamicChannelCreateRequestAcceptor
    {
        IConnectionOrientedChannel AcceptConnection(MutableDynamicChannelData localChannelData);

        void RejectConnection(LeCreditBasedConnectionResult result);
    }
}
