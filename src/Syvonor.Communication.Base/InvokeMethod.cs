namespace Syvonor.Communication.Base
{
    /// <summary>
    /// How EventHelpers.InvokeUserEvent runs the handlers of a synchronous event.
    /// </summary>
    public enum InvokeMethod
    {
        /// <summary>One after the other on the raising thread.</summary>
        OnCallerThread,
        /// <summary>In parallel; the raiser waits for all of them.</summary>
        InParallelBlocking,
        /// <summary>Each on the thread pool; the raiser does not wait.</summary>
        InParallelAsync
    }
}
