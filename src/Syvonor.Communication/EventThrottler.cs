/*
 * Either runs events straight away or, while throttling is on, queues them by event type so that
 * only the latest action per type is kept. When throttling is turned off, the queued actions are
 * started in the order they were last queued. A caller that asks to block waits until its action
 * is run, replaced or dropped by Dispose, for at most 120 seconds. _eventLock guards the
 * throttling flag together with the queue, so an event cannot be queued after a flush has taken
 * its snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Logging;

namespace Syvonor.Communication
{
    internal sealed class EventThrottler : IEventThrottler, IDisposable
    {
        private bool _throttleEvents;
        /// <summary>
        /// A counter that only grows; each queued entry takes the next value, and flushing sorts by
        /// it.
        /// </summary>
        private int _eventIndex;
        private readonly object _eventLock;
        private readonly ConcurrentDictionary<string, ActionAsyncEvent> _events;
        private static readonly TimeSpan MaxInvokeEventWaitTime = TimeSpan.FromSeconds(120);

        private static ILogger Logger => LogManager.GetLogger<EventThrottler>();

        #region Private Classes

        private sealed class ActionAsyncEvent : IDisposable
        {
            public Func<Task> Action { get; }
            /// <summary>
            /// Null unless the caller asked to block; setting it wakes that caller.
            /// </summary>
            public EventWaitHandle WaitEvent { get; }
            public int Order { get; }

            public ActionAsyncEvent(Func<Task> action, EventWaitHandle waitEvent, int order)
            {
                Action = action;
                WaitEvent = waitEvent;
                Order = order;
            }

            public void Dispose()
            {
                WaitEvent?.Dispose();
            }
        }

        #endregion

        #region Constructors

        public EventThrottler(bool throttleEvents)
        {
            _throttleEvents = throttleEvents;
            _eventLock = new object();
            _events = new ConcurrentDictionary<string, ActionAsyncEvent>();
            Logger.Debug("Starting Connection Event Throttler");
        }

        #endregion

        public bool ThrottleEvents
        {
            get => _throttleEvents;
            set
            {
                if (_throttleEvents == value)
                    return;

                Logger.Debug(value ? "Enable Event Throttling" : "Disable Event Throttling");
                // The flag is written under the same lock that InvokeEventAsync uses to check it
                // before queuing, so every queued event is either in the flush snapshot or run
                // directly.
                lock (_eventLock)
                    _throttleEvents = value;

                //If events were turned off, flush cache of events
                if (!_throttleEvents)
                    FlushEvents();
            }
        }

        public async Task InvokeEventAsync(string eventType, Func<Task> eventAction, bool blockUntilExecuted, CancellationToken cancellationToken)
        {
            if (eventAction == null)
                throw new ArgumentNullException(nameof(eventAction));

            // This read is taken without the lock; if throttling is turned off right after it, the
            // check repeated under the lock sends the event down the direct path.
            if (!_throttleEvents)
            {
                Logger.Debug("Invoking event directly: {0}", eventType);
                await eventAction().ConfigureAwait(false);
            }
            else
            {
                Logger.Debug("Throttling event: {0}", eventType);

                var releaseEvent = blockUntilExecuted ? new ManualResetEvent(false) : null;

                //An event of the same type replaces the queued one and moves to the end of the order
                var queued = false;
                lock (_eventLock)
                {
                    // A replaced entry has its waiter released and its handle disposed.
                    if (_throttleEvents)
                    {
                        if (_events.TryGetValue(eventType, out var replaced))
                        {
                            replaced.WaitEvent?.SafeSet();
                            replaced.Dispose();
                        }
                        // The replacement takes a new order number, so it moves to the end: A(0),
                        // B(1) and then A again gives A(2), and a flush runs B before A.
                        _events[eventType] = new ActionAsyncEvent(eventAction, releaseEvent, _eventIndex++);
                        queued = true;
                    }
                }

                if (!queued)
                {
                    // Throttling was switched off between the two checks, so the unused handle is
                    // disposed and the action runs here.
                    releaseEvent?.Dispose();
                    Logger.Debug("Invoking event directly: {0}", eventType);
                    await eventAction().ConfigureAwait(false);
                }
                else if (blockUntilExecuted)
                {
                    Logger.Debug("Block waiting for event to be released: {0}", eventType);
                    try
                    {
                        // The result of WaitOne is ignored, so after 120 seconds the caller
                        // continues even though its action has not run.
                        releaseEvent.WaitOne(MaxInvokeEventWaitTime);
                    }
                    catch (ObjectDisposedException)
                    {
                        // The handle is only disposed after it has been set.
                    }
                    Logger.Debug("Unblocking event: {0}", eventType);
                }
            }
        }

        private void FlushEvents()
        {
            Logger.Debug("Flushing queued events");
            //Get a copy of list
            //Foreach event action
            //   Call the event, do not await for event action to complete

            //On error, log and continue
            foreach (var action in GetEventListSafe().OrderBy(e => e.Value.Order))
            {
                try
                {
                    Logger.Debug("Flushing throttled event: {0}", action.Key);
                    // The returned task is not awaited, so only exceptions thrown synchronously
                    // are caught here; a fault in the task itself is not seen by this loop.
                    action.Value.Action();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Exception executing throttled event: {0}", action.Key);
                }

                //Post Action Operations, release wait event first due to race conditions
                action.Value.WaitEvent?.SafeSet();
                // The handle is disposed only after it has been set, which is why a late WaitOne
                // can only meet an ObjectDisposedException after the release.
                action.Value.Dispose();
            }
        }

        private IEnumerable<KeyValuePair<string, ActionAsyncEvent>> GetEventListSafe()
        {
            lock (_eventLock)
            {
                // The copy and the clear happen under one lock, so an event queued meanwhile lands
                // either in this batch or in the next, never in both and never lost.
                var list = _events.ToList();
                //Clear out the events in the throttle
                _events.Clear();
                return list;
            }
        }

        #region Dispose Pattern

        /// <summary>
        /// Queued actions are dropped without running; only their blocked callers are released, and
        /// any error while doing so is ignored.
        /// </summary>
        public void Dispose()
        {
            foreach (var action in GetEventListSafe())
            {
                try
                {
                    //Make sure we don't block forever
                    action.Value.WaitEvent?.SafeSet();
                    action.Value.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
    }
}
