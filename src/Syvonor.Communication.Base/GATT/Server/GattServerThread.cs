/*
 * Runs GATT server work on a single worker thread. The entry methods only wrap their arguments in
 * IncomingEvent objects and add them to one shared blocking queue, and WorkerMethod loops taking
 * one event at a time and dispatching on its type. An ATT request that arrives for a handle not
 * yet marked connected is parked in a PreConnectionCache. It is replayed into the queue once the
 * ConnectedEvent for that handle is processed, and a disconnect drops whatever is still parked.
 * The callbacks invoked during dispatch therefore run on the worker thread, in queue order.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class GattServerThread : WorkerThreadBase
    {
        /// <summary>
        /// Set only by Dispose(true); once set, the cancellation callback stops logging.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Captured in WorkerMethod so that ProcessEvent's blocking Take can be interrupted by
        /// cancellation; it stays default until the worker starts.
        /// </summary>
        private CancellationToken _cancellationToken;
        private readonly ProcessAttRequestCallback _processAttRequestCallback;
        /// <summary>
        /// Shared by every entry method and the worker; it also receives parked requests when they
        /// are replayed after a connect.
        /// </summary>
        private BlockingCollection<IncomingEvent> _processingQueue;
        /// <summary>
        /// Tracks connected state per handle and holds ATT requests received before their connect
        /// event was processed; in this class only ProcessEvent touches it.
        /// </summary>
        private PreConnectionCache _preConnectionCache;

        private static ILogger Logger => LogManager.GetLogger<GattServerThread>();

        public GattServerThread(ProcessAttRequestCallback processAttRequestCallback)
        {
            _processingQueue = new BlockingCollection<IncomingEvent>();
            this._processAttRequestCallback = processAttRequestCallback;
            this._preConnectionCache = new PreConnectionCache();
        }

        /// <summary>
        /// Only enqueues. The callback runs later on the worker, and that same step releases any
        /// requests already parked for this handle.
        /// </summary>
        internal void OnDeviceConnected(ConnectionHandle connectionHandle,
                                        bool bonded,
                                        ConnectedDeviceCallback connectedDeviceCallback)
        {
            _processingQueue.SafeAdd(new ConnectedEvent(connectionHandle, bonded, connectedDeviceCallback));
        }

        internal void OnDeviceDisconnected(ConnectionHandle connectionHandle)
        {
            _processingQueue.SafeAdd(new DisconnectedEvent(connectionHandle));
        }

        internal void OnStartServer(Action startServerCallback)
        {
            _processingQueue.SafeAdd(new StartServerEvent(startServerCallback));
            return;
        }

        /// <summary>
        /// The connection state is not checked here; the worker decides between handling and
        /// parking when it takes the request, so queue order relative to connect events decides the
        /// outcome.
        /// </summary>
        internal void HandleIncomingQuery(ConnectionHandle connectionHandle,
                                          byte[] request,
                                          ushort attMtuSize)
        {
            _processingQueue.SafeAdd(new AttRequest(connectionHandle, request, attMtuSize));
        }

        internal void OnHandleValueConfirmation(ConnectionHandle connectionHandle)
        {
            _processingQueue.SafeAdd(new IndicationConfirmationEvent(connectionHandle));
        }

        internal void SendIndication(ConnectionHandle connectionHandle, byte[] data, SendIndicationCallback sendIndicationCallback, IndicationConfirmedCallback indicationConfirmedCallback)
        {
            _processingQueue.SafeAdd(new SendIndicationEvent(connectionHandle, data, sendIndicationCallback, indicationConfirmedCallback));
        }

        /// <summary>
        /// Overload for an already built event, queued as is.
        /// </summary>
        internal void SendIndication(SendIndicationEvent sendIndicationEvent)
        {
            _processingQueue.SafeAdd(sendIndicationEvent);
        }

        internal void SendNotification(ConnectionHandle connectionHandle, byte[] data, SendNotificationCallback sendNotificationCallback, NotificationSentCallback cb)
        {
            _processingQueue.SafeAdd(new SendNotificationEvent(connectionHandle, data, sendNotificationCallback, cb));
        }

        /// <summary>
        /// Registered on the cancellation token; it only logs, since Take already observes the same
        /// token.
        /// </summary>
        private void CancelThreadCallback()
        {
            if (!_disposed)
            {
                Logger.Debug($"{nameof(CancelThreadCallback)}()");
            }
        }

        private void ProcessEvent()
        {
            // Blocks until an event arrives; cancellation makes Take throw
            // OperationCanceledException, which leaves this method before any dispatch.
            IncomingEvent incomingEvent = _processingQueue.Take(_cancellationToken);
            if (incomingEvent is StartServerEvent)
            {
                (incomingEvent as StartServerEvent).StartServerCallback.Invoke();
            }
            else if (incomingEvent is DisconnectedEvent)
            {
                DisconnectedEvent disconnectedEvent = incomingEvent as DisconnectedEvent;
                // Anything still parked for this handle is discarded, and later requests for it
                // are parked again until the next ConnectedEvent.
                _preConnectionCache.SetDisconnected(disconnectedEvent.connectionHandle);
            }
            else if (incomingEvent is ConnectedEvent)
            {
                ConnectedEvent connectedEvent = incomingEvent as ConnectedEvent;
                // The device callback runs first and the parked requests are only queued after it
                // returns, so none of them can be handled before it.
                connectedEvent.ConnectedDeviceCallback.Invoke(connectedEvent.connectionHandle, connectedEvent.Bonded);
                BlockingCollection<IncomingEvent> preList = _preConnectionCache.SetConnected(connectedEvent.connectionHandle);
                // Replayed requests go to the tail of the main queue, behind events already
                // waiting. Example: requests A and B are parked for handle 5, and a notification
                // is already queued when the connect for 5 is taken; the notification runs first,
                // then A, then B.
                while (preList.Count > 0)
                {
                    IncomingEvent ev;
                    if (preList.TryTake(out ev) && ev != null)
                    {
                        _processingQueue.SafeAdd(ev);
                    }
                }
            }
            else if (incomingEvent is AttRequest)
            {
                AttRequest attRequestEvent = incomingEvent as AttRequest;
                // An unknown handle counts as not connected, so a request that gets ahead of its
                // connect event is parked rather than handled.
                if (!_preConnectionCache.IsConnected(attRequestEvent.connectionHandle))
                {
                    _preConnectionCache.AddIncomingEvent(attRequestEvent.connectionHandle, incomingEvent);
                }
                else
                {
                    _processAttRequestCallback(attRequestEvent.connectionHandle, attRequestEvent.data, attRequestEvent.attMtuSize);
                }
            }
            else if (incomingEvent is SendIndicationEvent)
            {
                SendIndicationEvent sendIndicationEvent = incomingEvent as SendIndicationEvent;
                // Only ATT requests are parked; indications are started immediately whatever the
                // connection state, and the confirmation callback is passed on to the send
                // callback.
                sendIndicationEvent.SendStartCallback.Invoke(sendIndicationEvent.connectionHandle, sendIndicationEvent.Data, sendIndicationEvent.IndicationConfirmedCallback);
            }
            else if (incomingEvent is SendNotificationEvent)
            {
                SendNotificationEvent sendNotificationEvent = incomingEvent as SendNotificationEvent;
                sendNotificationEvent.SendStartCallback.Invoke(sendNotificationEvent.connectionHandle, sendNotificationEvent.Data);
                // Runs right after the send callback returns, on this thread; a null callback is
                // skipped.
                if (sendNotificationEvent.NotificationSentCallback != null)
                    sendNotificationEvent.NotificationSentCallback.Invoke(sendNotificationEvent.connectionHandle);
            }
        }

        protected override void WorkerMethod(CancellationToken cancellationToken, bool restartedFromException)
        {
            Thread.CurrentThread.Name = "GATT Server Thread";
            Logger.Debug("{0} priority: {1}", Thread.CurrentThread.Name, Thread.CurrentThread.Priority);

            // Stored before the loop so every Take in ProcessEvent uses this run's token.
            _cancellationToken = cancellationToken;
            _cancellationToken.Register(CancelThreadCallback);

            Logger.Debug("{0} is running", Thread.CurrentThread.Name);
            try
            {
                // An exception from one event is logged and the loop continues. A cancellation
                // thrown by Take is also caught as an Exception by the inner handler, and the loop
                // then ends on this check.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        ProcessEvent();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Exception while processing a request in" +
                                         "  {0} ({1})", Thread.CurrentThread.Name, ex.Message);
                    }
                }
                Logger.Debug("{0}: Cancellation" +
                             " signalled. Exiting!", Thread.CurrentThread.Name);
            }
            catch (OperationCanceledException)
            {
                // Reached only for a cancellation thrown outside the per-event handler.
                Logger.Debug("{0}: Cancellation" +
                             " signalled (ex). Exiting!", Thread.CurrentThread.Name);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in {0}" +
                                 " ({1})", Thread.CurrentThread.Name, ex.Message);
            }
            finally
            {
                Logger.Debug("Shutdown {0}", Thread.CurrentThread.Name);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The queue is closed and disposed whatever the value of disposing, before the base
            // class runs its own disposal.
            this._processingQueue.SafeCompleteAdding();
            this._processingQueue.Dispose();
            if (disposing && !_disposed)
            {
                _disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
