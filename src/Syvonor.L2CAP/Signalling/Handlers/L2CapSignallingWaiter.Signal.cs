using Syvonor.Communication.Base.L2CAP.Response;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public sealed partial class L2CapSignallingWaiter<T>
    {
        /// <summary>
        /// Stores the response and wakes the waiter. A response of another type is stored as null.
        /// </summary>
        public override void Signal(L2CapSignallingResponseBase response)
        {
            _response = response as T;
            Set();
        }
    }
}
