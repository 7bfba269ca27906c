using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Core
{
    /// <summary>
    /// "Safe" forms of the synchronization calls used during start-up and shut-down: an object
    /// that has already been disposed, completed or used up makes the call return false instead
    /// of throwing.
    /// </summary>
    public static class SynchronizationExtensions
    {
        public static bool SafeSet(this EventWaitHandle waitHandle)
        {
            try
            {
                return waitHandle.Set();
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public static bool SafeWaitOne(this WaitHandle waitHandle)
        {
            try
            {
                return waitHandle.WaitOne();
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public static bool SafeSet(this ManualResetEventSlim resetEvent)
        {
            try
            {
                resetEvent.Set();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public static bool SafeWait(this ManualResetEventSlim resetEvent, TimeSpan timeout)
        {
            try
            {
                return resetEvent.Wait(timeout);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public static bool SafeCancel(this CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                cancellationTokenSource.Cancel();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one count; false when the event is already set (count 0) or disposed.
        /// </summary>
        public static bool SafeAddCount(this CountdownEvent countdownEvent)
        {
            try
            {
                return countdownEvent.TryAddCount();
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes one count; false when the count is already 0 or the event is disposed.
        /// </summary>
        public static bool SafeSignal(this CountdownEvent countdownEvent)
        {
            try
            {
                return countdownEvent.Signal();
            }
            catch (InvalidOperationException)
            {
                // Also catches ObjectDisposedException, which derives from it.
                return false;
            }
        }

        public static bool SafeWait(this CountdownEvent countdownEvent, TimeSpan timeout)
        {
            try
            {
                return countdownEvent.Wait(timeout);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Releases one count; false when the semaphore is already at its maximum or disposed.
        /// </summary>
        public static bool SafeRelease(this SemaphoreSlim semaphore)
        {
            try
            {
                semaphore.Release();
                return true;
            }
            catch (SemaphoreFullException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public static bool SafeWait(this SemaphoreSlim semaphore, TimeSpan timeout)
        {
            try
            {
                return semaphore.Wait(timeout);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// A cancelled token still throws OperationCanceledException; only a disposed semaphore
        /// gives false.
        /// </summary>
        public static async Task<bool> SafeWaitAsync(this SemaphoreSlim semaphore, TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                return await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds item; false when adding has been completed, the collection is disposed or the
        /// token is cancelled.
        /// </summary>
        public static bool SafeAdd<T>(this BlockingCollection<T> collection, T item, CancellationToken cancellationToken = default)
        {
            try
            {
                collection.Add(item, cancellationToken);
                return true;
            }
            catch (InvalidOperationException)
            {
                // Also catches ObjectDisposedException, which derives from it.
                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        public static bool SafeCompleteAdding<T>(this BlockingCollection<T> collection)
        {
            try
            {
                collection.CompleteAdding();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
