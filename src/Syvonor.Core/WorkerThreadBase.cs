/*
 * Runs a subclass's WorkerMethod on a single background thread that can be started, stopped and
 * restarted. StartThread and StopThread hand out WaitEvents, which the thread sets once it is
 * running and once it has finished. All shared state (IsRunning, _cts, the events,
 * CancellationToken) is changed under _workerLock. Stopping cancels an internal
 * CancellationTokenSource that is linked with the optional external CancellationToken, so either
 * one cancels the token WorkerMethod receives. An exception from WorkerMethod either ends the
 * thread or re-runs it, as chosen by OnWorkerMethodException or else by DefaultRestartOnException.
 */
using Syvonor.Logging;
using System;
using System.Threading;

namespace Syvonor.Core
{
    /// <summary>
    /// Base class for worker threads.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public abstract class WorkerThreadBase : IDisposable
    {
        /// <summary>
        /// This is how long the exiting thread waits for _workerLock; if that wait fails, IsRunning
        /// stays true and the stopped event is never set.
        /// </summary>
        private static readonly TimeSpan MaxClosedownWaitTime = TimeSpan.FromSeconds(5);
        private readonly object _workerLock;
        private CancellationTokenSource _cts;
        private WaitEvent _stoppedEvent;
        private readonly string _concreteName;
        private WaitEvent _startedEvent;
        private bool _disposed;

        public delegate bool ExceptionHandler(Exception ex);

        protected WorkerThreadBase()
        {
            _workerLock = new object();
            CancellationToken = CancellationToken.None;
            // A -1 ms span waits without limit in StartThreadWait and StopThreadWait.
            DefaultTimeout = TimeSpan.FromMilliseconds(-1);
            DisposeTimeout = TimeSpan.FromSeconds(1);
            DefaultRestartOnException = false;

            _concreteName = GetType().Name;
        }

        public bool IsRunning { get; private set; }

        public CancellationToken CancellationToken { get; set; }

        public ExceptionHandler OnWorkerMethodException { get; set; }

        protected TimeSpan DefaultTimeout { get; set; }

        protected TimeSpan DisposeTimeout { get; set; }

        protected bool DefaultRestartOnException { get; set; }

        private static ILogger Logger => LogManager.GetLogger<WorkerThreadBase>();

        /// <summary>
        /// Start the thread.
        /// </summary>
        /// <returns>A WaitEvent which can be waited on until the thread has actually started.</returns>
        public WaitEvent StartThread()
        {
            lock (_workerLock)
            {
                // IsRunning is set here, before the new thread starts. While running, an
                // already-set event is returned so callers do not block.
                if (IsRunning)
                {
                    // This is a fresh, already set event that the caller owns, so disposing it
                    // does not touch the running thread's events.
                    return new WaitEvent(true);
                }

                // The previous started event may already have been disposed by StartThreadWait;
                // WaitEvent.Dispose ignores a second call.
                _startedEvent?.Dispose();

                _cts = new CancellationTokenSource();

                if (CancellationToken != CancellationToken.None)
                {
                    // The callback reads the _cts field when it fires, so once the thread has
                    // cleared it the callback does nothing.
                    CancellationToken.Register(() =>
                    {
                        Logger.Debug("Cancellation callback called for {0}", _concreteName);
                        try
                        {
                            _cts?.SafeCancel();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Exception in shutdown: {0} ({1})", _concreteName, ex.Message);
                        }
                    });
                }

                _startedEvent = new WaitEvent(false);

                var t = new Thread(ThreadMethod)
                {
                    IsBackground = true
                };

                _stoppedEvent = new WaitEvent();

                // IsRunning is set before Start so that a second StartThread call made meanwhile
                // returns early. ThreadMethod blocks on the lock held here until this method
                // returns, so it sees the events created above.
                IsRunning = true;
                t.Start();
                return _startedEvent;
            }
        }

        /// <summary>
        /// Start the thread and wait for it to start, using the default time.
        /// -1 TimeSpan means infinite.
        /// </summary>
        public void StartThreadWait()
        {
            StartThreadWait(DefaultTimeout);
        }

        /// <summary>
        /// Start the thread and wait for it to start, using the specified time.
        /// -1 TimeSpan means infinite.
        /// </summary>
        /// <returns>true if the thread was started.</returns>
        public bool StartThreadWait(TimeSpan timeout)
        {
            // The cast truncates, so -1 ms (infinite) and fractions such as -1.5 ms pass, while -2
            // ms throws.
            if ((long)timeout.TotalMilliseconds < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            using (var ev = StartThread())
            {
                // Disposing here also disposes the instance's _startedEvent; a later Set on it is
                // skipped, and Wait on it returns true.
                return ev.Wait(timeout);
            }
        }

        public WaitEvent StopThread()
        {
            lock (_workerLock)
            {
                if (!IsRunning)
                {
                    Logger.Debug("WorkerThreadBase early exit: {0}", _concreteName);

                    // Before the first start _stoppedEvent is null, so a new set event is returned
                    // instead.
                    if (_stoppedEvent != null && _stoppedEvent.IsSet)
                    {
                        return _stoppedEvent;
                    }
                    return new WaitEvent(true);
                }

                Logger.Debug("WorkerThreadBase signalling cts: {0}", _concreteName);
                try
                {
                    _cts?.SafeCancel();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Cancellation exception");
                }

                // This is the instance's own event. A caller that disposes it, as StopThreadWait
                // does, leaves it counted as set for later calls.
                return _stoppedEvent;
            }
        }

        /// <summary>
        /// Stop the thread, blocking.
        /// Use with care - use only in situations where you are going to Dispose the instance right after this method.
        /// Use .Wait(timeout) on the waitevent stopped property otherwise, if you must.
        /// </summary>
        public void StopThreadWait()
        {
            StopThreadWait(DefaultTimeout);
        }

        /// <summary>
        /// Stop the thread, blocking.
        /// Use with care - use only in situations where you are going to Dispose the instance right after this method.
        /// Use .Wait(timeout) on the waitevent stopped property otherwise, if you must.
        /// </summary>
        public bool StopThreadWait(TimeSpan timeout)
        {
            if ((long)timeout.TotalMilliseconds < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            if (!IsRunning)
            {
                return true;
            }

            using (var ev = StopThread())
            {
                return ev.Wait(timeout);
            }
        }

        private void ThreadMethod()
        {
            lock (_workerLock)
            {
                IsRunning = true;
                _startedEvent.Set();
            }

            try
            {
                // The linked token is cancelled by StopThread through _cts or by the external
                // token; with CancellationToken.None it follows _cts alone.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, CancellationToken))
                {
                    var retry = false;

                    do
                    {
                        try
                        {
                            // retry is true only when this call follows an exception, which tells
                            // WorkerMethod it was restarted.
                            WorkerMethod(cts.Token, retry);
                            Logger.Debug("WorkerMethod exit for {0}", _concreteName);
                            retry = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("WorkerMethod exit with exception for {0}", _concreteName);

                            if (OnWorkerMethodException == null)
                            {
                                if (!DefaultRestartOnException)
                                {
                                    // Rethrows the original exception with its stack trace; the
                                    // finally block below still marks the worker stopped before
                                    // the exception leaves the thread.
                                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                                    throw;
                                }

                                // WorkerMethod is re-entered at once, with no delay, until it
                                // returns without throwing.
                                retry = true;
                            }
                            else
                            {
                                // The handler's result decides: true re-runs WorkerMethod, while
                                // false ends the loop and the exception is not rethrown.
                                retry = OnWorkerMethodException(ex);
                            }
                        }
                    } while (retry);
                }
            }
            finally
            {
                if (Monitor.TryEnter(_workerLock, MaxClosedownWaitTime))
                {
                    IsRunning = false;
                    // Cleared under the lock. The next start needs CancellationToken set
                    // again.
                    _cts = null;
                    // This is reset so a later start does not link to an old token; callers must
                    // assign CancellationToken again before each StartThread.
                    CancellationToken = CancellationToken.None;

                    try
                    {
                        Logger.Debug("WorkerThreadBase signalling Stop: {0}", _concreteName);
                        // The Set happens inside try so that the lock is released even if setting
                        // the event throws.
                        _stoppedEvent.Set();
                    }
                    finally
                    {
                        Monitor.Exit(_workerLock);
                    }
                }
                else
                {
                    Logger.Warn("WorkerThreadBase timeout waiting for close lock: {0} (timeout: {1})", _concreteName, MaxClosedownWaitTime);
                }
            }
        }

        /// <summary>
        /// Stopping works only through cancellationToken, and the thread ends when this method
        /// returns normally.
        /// </summary>
        protected abstract void WorkerMethod(CancellationToken cancellationToken, bool restartedFromException);

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    // Only the first Dispose reaches this point. It waits DisposeTimeout (1 s by
                    // default), after which a worker that ignores cancellation keeps running.
                    StopThreadWait(DisposeTimeout);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Signalling event wrapper.
        /// </summary>
        public class WaitEvent : IDisposable
        {
            /// <summary>
            /// After disposal the event counts as set: Wait returns true and Set does nothing, so
            /// callers never block on an event that someone else disposed.
            /// </summary>
            private readonly ManualResetEventSlim _resetEvent;
            private bool _disposed;

            public WaitEvent(bool initialState)
            {
                _resetEvent = new ManualResetEventSlim(initialState);
            }

            public WaitEvent()
            {
                _resetEvent = new ManualResetEventSlim(false);
            }

            public bool Wait(TimeSpan timeout)
            {
                if (_disposed)
                {
                    return true;
                }

                return _resetEvent.SafeWait(timeout);
            }

            public void Set()
            {
                if (!_disposed)
                {
                    _resetEvent.SafeSet();
                }
            }

            public bool IsSet => _disposed || _resetEvent.IsSet;

            public void Dispose()
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _resetEvent.Dispose();
                }
            }
        }
    }
}
