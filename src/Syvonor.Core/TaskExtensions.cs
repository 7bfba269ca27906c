using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Core
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for task, or throws TimeoutException when it has not finished within timeout. The
        /// task itself keeps running.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var timeoutCancellation = new CancellationTokenSource())
            {
                var completed = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellation.Token)).ConfigureAwait(false);
                if (completed != task)
                {
                    throw new TimeoutException($"The operation has timed out after {timeout}");
                }

                timeoutCancellation.Cancel();
                await task.ConfigureAwait(false);
            }
        }

        public static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout)
        {
            await ((Task)task).TimeoutAfter(timeout).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }
    }
}
