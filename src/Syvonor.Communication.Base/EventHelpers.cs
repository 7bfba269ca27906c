/*
 * Calls every subscriber of an event one at a time so that a handler that throws is logged and
 * counted instead of stopping the rest. Each convenience overload passes its arguments to one of
 * the workers. The synchronous workers build the arguments once and then run the handlers on the
 * caller thread, in a blocking parallel loop, or as unawaited tasks. The asynchronous workers
 * either await all handler tasks or start them unawaited. Handler calls go through a
 * SafeInvokeHandler variant that catches the exception, logs it with the event name and returns
 * true, and the workers combine those results into their return flag. InvokeUserEventUnsafeAsync
 * skips that wrapper and lets failures propagate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Syvonor.Logging;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// Provides a collection of helper methods dealing with events to ease parameter checking and safe invocation of event handlers.
    /// </summary>
    public static class EventHelpers
    {
        /// <summary>
        /// Resolves the logger from LogManager on every access rather than keeping it in a field.
        /// </summary>
        private static ILogger Logger
        {
            get
            {
                return LogManager.GetLogger(typeof(EventHelpers));
            }
        }

        /// <summary>
        /// Lets callers defer building event arguments; the workers call it only once they know
        /// there are handlers, and out T lets a factory for a derived args type stand in for a base
        /// one.
        /// </summary>
        public delegate T CreateArgumentsDelegate<out T>();



        /// <summary>
        /// Wraps the ready-made args in a lambda and runs the factory-based worker with no
        /// cancellation; returns true when any handler threw.
        /// </summary>
        public static Boolean InvokeUserEvent<T>(
            Object sender,
            String eventName,
            EventHandler<T> eventHandler,
            T args,
            InvokeMethod method)
            where T : EventArgs
        {
            return InvokeUserEvent(sender, eventName, eventHandler, () => args, method, CancellationToken.None);
        }

        /// <summary>
        /// Uses CancellationToken.None, so OnCallerThread runs every handler and parallel loops are
        /// never cancelled.
        /// </summary>
        public static Boolean InvokeUserEvent<T>(
           Object sender,
           String eventName,
           EventHandler<T> eventHandler,
           CreateArgumentsDelegate<T> createArgsFunc,
           InvokeMethod method)
           where T : EventArgs
        {
            return InvokeUserEvent(sender, eventName, eventHandler, createArgsFunc, method, CancellationToken.None);
        }

        /// <summary>
        /// Non-generic EventHandler form without cancellation; handlers receive EventArgs.Empty.
        /// </summary>
        public static Boolean InvokeUserEvent(
            Object sender,
            String eventName,
            EventHandler eventHandler,
            InvokeMethod method)
        {
            return InvokeUserEvent(sender, eventName, eventHandler, method, CancellationToken.None);
        }



        /// <summary>
        /// Captures args in a closure so that the factory-based worker handles both kinds of
        /// caller.
        /// </summary>
        public static Boolean InvokeUserEvent<T>(
            Object sender,
            String eventName,
            EventHandler<T> eventHandler,
            T args,
            InvokeMethod method,
            CancellationToken cancellationToken)
            where T : EventArgs
        {
            return InvokeUserEvent(sender, eventName, eventHandler, () => args, method, cancellationToken);
        }

        /// <summary>
        /// Main generic worker. A null eventHandler returns false without calling createArgsFunc.
        /// Otherwise the invocation list is copied into a List whose count selects the path taken.
        /// The result is true if at least one handler threw. With InParallelAsync the result stays
        /// false, because the started tasks never report back to the flag.
        /// </summary>
        public static Boolean InvokeUserEvent<T>(
            Object sender,
            String eventName,
            EventHandler<T> eventHandler,
            CreateArgumentsDelegate<T> createArgsFunc,
            InvokeMethod method,
            CancellationToken cancellationToken)
            where T : EventArgs
        {
            var anyExceptions = false;

            if (eventHandler != null)
            {
                var invocationList = eventHandler.GetInvocationList().Cast<EventHandler<T>>().ToList();
                if (invocationList.Count == 0)
                {
                    return false;
                }

                // Built after the empty-list check, so the factory runs only when someone will
                // receive the args, and it runs exactly once. Every handler gets the same
                // instance, so changes one handler makes to it are visible to later ones. If the
                // factory throws, the exception leaves this method uncaught.
                T args = createArgsFunc();

                switch (method)
                {
                    case InvokeMethod.OnCallerThread:
                        foreach (EventHandler<T> action in invocationList)
                        {
                            if (SafeInvokeHandler(sender, eventName, action, args))
                            {
                                anyExceptions = true;
                            }

                            // Checked after each handler, so the first handler always runs even
                            // when the token is already cancelled, and cancellation takes effect
                            // only between handlers.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        break;
                    case InvokeMethod.InParallelBlocking:
                        // A single handler runs inline on the caller thread without
                        // Parallel.ForEach and so without the token; for example, a list of one
                        // with a cancelled token still calls it.
                        if (invocationList.Count == 1)
                        {
                            if (SafeInvokeHandler(sender, eventName, invocationList.First(), args))
                            {
                                anyExceptions = true;
                            }
                        }
                        else
                        {
                            // With two or more handlers, Parallel.ForEach blocks until the started
                            // bodies finish. A cancelled token makes it throw
                            // OperationCanceledException out of this method instead of returning.
                            ParallelOptions options = new ParallelOptions { CancellationToken = cancellationToken };

                            Parallel.ForEach(invocationList, options, action =>
                            {
                                if (SafeInvokeHandler(sender, eventName, action, args))
                                {
                                    anyExceptions = true;
                                }
                            });
                        }

                        break;
                    case InvokeMethod.InParallelAsync:
                        foreach (EventHandler<T> handler in invocationList)
                        {
                            EventHandler<T> action = handler;
                            // Each handler runs unawaited on the thread pool. The token only
                            // prevents tasks that have not yet started, and failures are logged by
                            // SafeInvokeHandler but never reach the return value.
                            Task.Run(() => { SafeInvokeHandler(sender, eventName, action, args); }, cancellationToken);
                        }
                        break;
                    default:
                        // Any value outside the three handled InvokeMethod members throws, for
                        // example an arbitrary integer cast to the enum.
                        throw new InvalidOperationException(string.Format("Unknown Invocation-Method: {0}", method));
                }
            }

            return anyExceptions;
        }

        /// <summary>
        /// Non-generic counterpart of the worker above with the same dispatch rules but no args
        /// factory; each handler gets EventArgs.Empty.
        /// </summary>
        public static Boolean InvokeUserEvent(
           Object sender,
           String eventName,
           EventHandler eventHandler,
           InvokeMethod method,
           CancellationToken cancellationToken)
        {
            var anyExceptions = false;

            if (eventHandler != null)
            {
                var invocationList = eventHandler.GetInvocationList().Cast<EventHandler>().ToList();
                if (invocationList.Count == 0)
                {
                    return false;
                }

                switch (method)
                {
                    case InvokeMethod.OnCallerThread:
                        foreach (EventHandler action in invocationList)
                        {
                            if (SafeInvokeHandler(sender, eventName, action))
                            {
                                anyExceptions = true;
                            }

                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        break;
                    case InvokeMethod.InParallelBlocking:
                        if (invocationList.Count == 1)
                        {
                            if (SafeInvokeHandler(sender, eventName, invocationList.First()))
                            {
                                anyExceptions = true;
                            }
                        }
                        else
                        {
                            ParallelOptions options = new ParallelOptions { CancellationToken = cancellationToken };

                            Parallel.ForEach(invocationList, options, action =>
                            {
                                if (SafeInvokeHandler(sender, eventName, action))
                                {
                                    anyExceptions = true;
                                }
                            });
                        }

                        break;
                    case InvokeMethod.InParallelAsync:
                        foreach (EventHandler handler in invocationList)
                        {
                            EventHandler action = handler;
                            Task.Run(() => { SafeInvokeHandler(sender, eventName, action); }, cancellationToken);
                        }
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Unknown Invocation-Method: {0}", method));
                }
            }

            return anyExceptions;
        }



        /// <summary>
        /// Wraps args in a factory and defers to the factory-based async worker; the task completes
        /// with true when any handler faulted under AwaitAll.
        /// </summary>
        public static async Task<bool> InvokeUserEventAsync<T>(
            Object sender,
            String eventName,
            AsyncEventHandler<T> eventHandler,
            T args,
            InvokeMethodAsync method,
            CancellationToken cancellationToken)
            where T : EventArgs
        {
            return await InvokeUserEventAsync(sender, eventName, eventHandler, () => args, method, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async worker for AsyncEventHandler. Handlers get EventArgs.Empty and the token, which is
        /// passed on to them but not checked here before they start under AwaitAll.
        /// </summary>
        public static async Task<bool> InvokeUserEventAsync(
            Object sender,
            String eventName,
            AsyncEventHandler eventHandler,
            InvokeMethodAsync method,
            CancellationToken cancellationToken)
        {
            var anyExceptions = false;

            if (eventHandler != null)
            {
                var invocationList = eventHandler.GetInvocationList().Cast<AsyncEventHandler>().ToList();
                if (invocationList.Count == 0)
                {
                    return false;
                }

                switch (method)
                {
                    case InvokeMethodAsync.AwaitAll:
                        Task[] tasks = new Task[invocationList.Count];
                        for (int i = 0; i < invocationList.Count; i++)
                        {
                            AsyncEventHandler action = invocationList[i];
                            // Invoking the async lambda starts each handler synchronously up to
                            // its first await. Handlers therefore begin in list order on the
                            // caller's thread and then continue concurrently. Each lambda sets the
                            // shared flag when the wrapper reports a fault.
                            tasks[i] = new Func<Task>(async () =>
                                                      {
                                                          if (await SafeInvokeHandlerAsync(sender, eventName, action, cancellationToken).ConfigureAwait(false))
                                                          {
                                                              anyExceptions = true;
                                                          }
                                                      }).Invoke();
                        }

                        // Completes once every handler task has finished; because
                        // SafeInvokeHandlerAsync catches handler exceptions, these tasks do not
                        // fault and WhenAll does not throw for handler errors.
                        await Task.WhenAll(tasks).ConfigureAwait(false);

                        break;
                    case InvokeMethodAsync.FireAndForget:
                        foreach (AsyncEventHandler handler in invocationList)
                        {
                            AsyncEventHandler action = handler;
                            // Started on the thread pool and not awaited, so this branch returns
                            // false straight away whatever the handlers do.
                            Task.Run(async () =>
                                     {
                                         await SafeInvokeHandlerAsync(sender, eventName, action, cancellationToken).ConfigureAwait(false);
                                     }, cancellationToken);
                        }
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Unknown Invocation-Method: {0}", method));
                }
            }

            return anyExceptions;
        }

        /// <summary>
        /// Runs the handlers concurrently without the logging wrapper. A handler that throws
        /// synchronously stops the loop before later handlers start, and asynchronous faults come
        /// out of awaiting WhenAll. T has no EventArgs constraint here.
        /// </summary>
        public static async Task InvokeUserEventUnsafeAsync<T>(
            Object sender,
            String eventName,
            AsyncEventHandler<T> eventHandler,
            T args,
            CancellationToken cancellationToken)
        {
            if (eventHandler != null)
            {
                List<AsyncEventHandler<T>> invocationList = eventHandler.GetInvocationList().Cast<AsyncEventHandler<T>>().ToList();
                if (invocationList.Count == 0)
                {
                    return;
                }

                Task[] tasks = new Task[invocationList.Count];

                for (int i = 0; i < invocationList.Count; i++)
                {
                    AsyncEventHandler<T> handler = invocationList[i];
                    tasks[i] = handler(sender, args, cancellationToken);
                }

                await Task.WhenAll(tasks);
            }
        }


        /// <summary>
        /// Generic async worker. The args are built once after the empty-list check and shared by
        /// all handlers, and it follows the same AwaitAll and FireAndForget rules as the
        /// non-generic version.
        /// </summary>
        public static async Task<bool> InvokeUserEventAsync<T>(
            Object sender,
            String eventName,
            AsyncEventHandler<T> eventHandler,
            CreateArgumentsDelegate<T> createArgsFunc,
            InvokeMethodAsync method,
            CancellationToken cancellationToken)
            where T : EventArgs
        {
            var anyExceptions = false;

            if (eventHandler != null)
            {
                var invocationList = eventHandler.GetInvocationList().Cast<AsyncEventHandler<T>>().ToList();
                if (invocationList.Count == 0)
                {
                    return false;
                }

                T args = createArgsFunc();

                switch (method)
                {
                    case InvokeMethodAsync.AwaitAll:
                        Task[] tasks = new Task[invocationList.Count];

                        for (int i = 0; i < invocationList.Count; i++)
                        {
                            AsyncEventHandler<T> action = invocationList[i];
                            tasks[i] = new Func<Task>(async () =>
                                                      {
                                                          if (await SafeInvokeHandlerAsync(sender, eventName, action, args, cancellationToken))
                                                          {
                                                              anyExceptions = true;
                                                          }
                                                      }).Invoke();
                        }
                        await Task.WhenAll(tasks).ConfigureAwait(false);

                        break;
                    case InvokeMethodAsync.FireAndForget:
                        foreach (AsyncEventHandler<T> handler in invocationList)
                        {
                            AsyncEventHandler<T> action = handler;

                            Task.Run(async () =>
                                     {
                                         await SafeInvokeHandlerAsync(sender, eventName, action, args, cancellationToken).ConfigureAwait(false);
                                     }, cancellationToken);
                        }
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Unknown Invocation-Method: {0}", method));
                }
            }

            return anyExceptions;
        }



        /// <summary>
        /// Runs one handler and turns any exception into a logged error plus true; false means the
        /// handler completed normally. Callers combine these results into their return value.
        /// </summary>
        private static Boolean SafeInvokeHandler<T>(Object sender, String eventName, EventHandler<T> action, T args)
            where T : EventArgs
        {
            try
            {
                action(sender, args);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in {0} handler ({1})", eventName, ex.Message);

                return true;
            }
        }

        /// <summary>
        /// Non-generic form; passes EventArgs.Empty as the handler's argument.
        /// </summary>
        private static Boolean SafeInvokeHandler(Object sender, String eventName, EventHandler action)
        {
            try
            {
                action(sender, EventArgs.Empty);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in {0} handler ({1})", eventName, ex.Message);

                return true;
            }
        }



        /// <summary>
        /// Because action is called inside the try, both a synchronous throw and a faulted returned
        /// task are caught; a cancellation exception also counts as a fault and is logged.
        /// </summary>
        private static async Task<Boolean> SafeInvokeHandlerAsync<T>(Object sender, String eventName, AsyncEventHandler<T> action, T args, CancellationToken cancellationToken)
            where T : EventArgs
        {
            try
            {
                await action(sender, args, cancellationToken).ConfigureAwait(false);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in {0} handler ({1})", eventName, ex.Message);

                return true;
            }
        }

        private static async Task<Boolean> SafeInvokeHandlerAsync(Object sender, String eventName, AsyncEventHandler action, CancellationToken cancellationToken)
        {
            try
            {
                await action(sender, EventArgs.Empty, cancellationToken).ConfigureAwait(false);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in {0} handler ({1})", eventName, ex.Message);

                return true;
            }
        }
    }
}
