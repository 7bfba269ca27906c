/*
 * Tracks one-shot command timeouts for each connection. AddTimer builds a non-repeating timer,
 * files it in that connection's Internal queue and starts it. RemoveTimer takes the oldest pending
 * timer for the connection, so timers are cleared in the order they were added. If a timer elapses
 * first, Internal drops it from its queue, disposes it and calls its callback with the connection
 * handle on a thread-pool thread. RemoveConnectionTimers and Dispose stop and discard whole
 * queues.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Timers;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class CommandTimers
        :IDisposable
    {
        public delegate void TimerCallback( ConnectionHandle connectionHandle );

        private ConcurrentDictionary<ConnectionHandle, Internal> _timers;

        public CommandTimers()
        {
            _timers = new ConcurrentDictionary<ConnectionHandle, Internal>();
        }

        public void AddTimer(ConnectionHandle connectionHandle, TimeSpan timeout, TimerCallback cb, object args)
        {
            var timer = new CommandTimer(timeout, cb, args);
            // The timer fires once at most, because the elapse handler disposes it after the first
            // firing.
            timer.AutoReset = false;

            // If the handle already has a queue, GetOrAdd keeps that queue and the freshly built
            // Internal goes unused.
            _timers.GetOrAdd(connectionHandle, new Internal(connectionHandle)).AddTimer(timer);
            timer.Start();
        }

        public bool RemoveTimer(ConnectionHandle connectionHandle, out CommandTimer timer)
        {
            Internal timerList;
            _timers.TryGetValue(connectionHandle, out timerList);

            if (null == timerList)
            {
                timer = null;
                return false;
            }

            // Dequeues the oldest timer. For example, with A then B added, this returns A and
            // leaves B running.
            if (timerList.RemoveTimer(out timer))
            {
                timer.Stop();
                timer.Dispose();
                return true;
            }
            return false;
        }

        public void RemoveConnectionTimers(ConnectionHandle connectionHandle)
        {
            Internal timers;
            // The entry is removed before its timers are disposed, so a later AddTimer for this
            // handle starts a fresh queue.
            if (_timers.TryRemove(connectionHandle, out timers))
            {
                timers.Dispose();
            }
        }

        public void Dispose()
        {
            foreach (var kv in _timers)
            {
                kv.Value.Dispose();
            }
            _timers.Clear();
        }

        public class CommandTimer : Timer
        {
            private TimerCallback _cb;
            private object _args;
            /// <summary>
            /// The interval is in milliseconds, so 5 s becomes 5000; the Timer base rejects an
            /// interval of zero or less.
            /// </summary>
            public CommandTimer(TimeSpan timeout, TimerCallback cb, object args) : base(timeout.TotalMilliseconds)
            {
                _cb = cb;
                _args = args;
            }

            public TimerCallback TimerCallback => _cb;
            public object Args => _args;
        }

        public class Internal
        {
            private ConnectionHandle _connHandle;
            private ConcurrentQueue<CommandTimer> _queue;
            /// <summary>
            /// Guards each enqueue, dequeue and swap of _queue, because the elapse handler replaces
            /// the whole queue instead of removing in place.
            /// </summary>
            private readonly object _queueLock = new object();

            public Internal(ConnectionHandle connectionHandle)
            {
                _connHandle = connectionHandle;

                _queue = new ConcurrentQueue<CommandTimer>();
            }

            public void AddTimer(CommandTimer t)
            {
                t.Elapsed += Timer_Elapsed;
                lock (_queueLock) _queue.Enqueue(t);
            }

            public bool RemoveTimer(out CommandTimer timer)
            {
                bool dequeued;
                lock (_queueLock) dequeued = _queue.TryDequeue(out timer);
                if (dequeued)
                {
                    timer.Elapsed -= Timer_Elapsed;
                    timer.Stop();
                    timer.Dispose();
                    return true;
                }

                return false;
            }

            private void Timer_Elapsed( object sender, ElapsedEventArgs e )
            {
                var timer = sender as CommandTimer;
                timer.Elapsed -= Timer_Elapsed;
                timer.Stop();
                // ConcurrentQueue cannot remove an arbitrary item, so the queue is rebuilt without
                // this timer while the lock is held.
                lock (_queueLock) _queue = new ConcurrentQueue<CommandTimer>(_queue.Where(t => t != timer));
                timer.Dispose();

                // The callback runs last, after the timer has left the queue, so a RemoveTimer
                // that the callback triggers cannot return this timer.
                timer.TimerCallback?.Invoke(_connHandle);
            }

            public void Dispose()
            {
                foreach (var t in _queue)
                {
                    t.Stop();
                    t.Dispose();
                }
            }
       }
    };
}
