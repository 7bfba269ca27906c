/*
 * A typed waiter that blocks until it is signalled or times out, then returns the stored response.
 */
using Syvonor.Communication.Base.L2CAP.Response;
using System;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public sealed partial class L2CapSignallingWaiter<T> : L2CapSignallingWaiterBase where T : L2CapSignallingResponseBase
    {
        private T _response;

        public T WaitForResponse(TimeSpan? waitTime = null)
        {
            // The bool from Wait is ignored, so after a timeout whatever _response currently holds
            // is returned.
            Wait(waitTime);
            return _response;
        }
    }
}
