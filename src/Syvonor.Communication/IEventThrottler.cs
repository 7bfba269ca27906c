/*
 * Declares a disposable service that runs named asynchronous event actions, with a throttling
 * switch and an option to wait for execution.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication
{
    public interface IEventThrottler : IDisposable
    {
        bool ThrottleEvents { get; set; }
        Task InvokeEventAsync(string eventType, Func<Task> eventAction, bool blockUntilExecuted, CancellationToken cancellationToken);
    }
}
