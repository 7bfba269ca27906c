using System;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// A waiter's result that stands for a failure: the wait either ends with no data or rethrows
    /// Exception on the waiting thread.
    /// </summary>
    public interface IResponseWithException
    {
        Exception Exception { get; }
        /// <summary>
        /// True when the failure only means the peer has nothing more to return.
        /// </summary>
        bool NoMoreData { get; }
    }
}
