namespace Syvonor.Communication.Base
{
    /// <summary>
    /// How EventHelpers.InvokeUserEventAsync runs the handlers of an asynchronous event. It knows
    /// two ways; the other names are what callers call them.
    /// </summary>
    public enum InvokeMethodAsync
    {
        /// <summary>All handlers are started, and the raiser awaits every one.</summary>
        AwaitAll = 0,
        /// <summary>Each handler runs on the thread pool; the raiser does not wait.</summary>
        FireAndForget = 1,

        Default = AwaitAll,
        AwaitReturn = AwaitAll,
        AlwaysInvoke = AwaitAll,
        Sequential = AwaitAll,
        Task = AwaitAll,
        Run = AwaitAll,
        StartParallel = AwaitAll,
        OnlySubscriber = AwaitAll,
        WhenAllTasksCompleted = AwaitAll,
        DontWait = FireAndForget,
        TaskRun = FireAndForget
    }
}
