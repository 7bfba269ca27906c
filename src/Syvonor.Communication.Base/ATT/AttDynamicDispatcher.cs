/*
 * Buffers incoming ATT packets per connection until that connection is activated, then passes them
 * to the OnPacketDispatchAsync callback in arrival order. A packet for a connection that has no
 * queue and is not active starts a new queue. Once a connection is active, its packets go straight
 * to the callback. One lock guards both the queue dictionary and the activated set. This means a
 * packet cannot slip between flushing a queue and marking the connection active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Logging;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT
{
    public sealed class AttDynamicDispatcher : IAttDynamicDispatcher, IDisposable
    {
        private static ILogger Logger => LogManager.GetLogger<AttDynamicDispatcher>();

        /// <summary>
        /// Maps a connection handle value to its pending packets. A present key means the
        /// connection is still buffering. The lists are only read or changed under _queueLock.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<QueuedAttPackage>> _queuedPackages;
        /// <summary>
        /// Handle values of connections whose packets bypass the queue.
        /// </summary>
        private readonly HashSet<int> _activatedConnections;
        private readonly object _queueLock;

        public Func<ConnectionHandle, byte[], CancellationToken, Task> OnPacketDispatchAsync { get; set; } = null!;
        
        public AttDynamicDispatcher()
        {
            _queuedPackages = new ConcurrentDictionary<int, List<QueuedAttPackage>>();
            _activatedConnections = new HashSet<int>();
            _queueLock = new object();
            Logger.Debug("AttDynamicDispatcher created");
        }

        /// <summary>
        /// Each pass removes the current queue under the lock and delivers a copy, blocking on
        /// every callback. The connection becomes active only on the first pass that finds no
        /// queue. Example: with [A,B] queued, packet C arrives while A is delivered, so C gets a
        /// new queue; the second pass delivers C, and the third pass activates.
        /// </summary>
        public void ActivateAttInput(ConnectionHandle connectionHandle)
        {
            List<QueuedAttPackage>? queuedPackages = null;
            while (true)
            {
                lock (_queueLock)
                {
                    queuedPackages = null;
                    if (_queuedPackages.TryRemove(connectionHandle.Value, out List<QueuedAttPackage>? packets))
                    {
                        queuedPackages = packets.ToList();
                    }
                    if (queuedPackages == null)
                    {
                        _activatedConnections.Add(connectionHandle.Value);
                        return;
                    }
                }
                foreach (var queuedPackage in queuedPackages)
                {
                    // Delivery happens outside the lock; a new packet for this connection is
                    // queued again meanwhile and delivered on the next pass before the
                    // connection is activated, which keeps the order.
                    OnPacketDispatchAsync(connectionHandle, queuedPackage.Data, CancellationToken.None).Wait();
                }
            }
        }

        /// <summary>
        /// Pending packets are dropped, not delivered, and a later packet starts a new queue.
        /// </summary>
        public void DeactivateAttInput(ConnectionHandle connectionHandle)
        {
            lock (_queueLock)
            {
                _activatedConnections.Remove(connectionHandle.Value);
                _queuedPackages.TryRemove(connectionHandle.Value, out _);
            }
        }
        
        public async Task DispatchAttDataAsync(ConnectionHandle connectionHandle, byte[] data, CancellationToken cancellationToken)
        {
            QueuedAttPackage packet = new QueuedAttPackage(connectionHandle, data);
            await TryAddPacketAsync(connectionHandle, packet, cancellationToken).ConfigureAwait(false);
        }

        public bool IsActivatedConnection(ConnectionHandle connectionHandle)
        {
            lock(_queueLock) 
            {
                return _activatedConnections.Contains(connectionHandle.Value);
            }
        }
        
        /// <summary>
        /// An existing queue takes priority over the activation check, so a packet never overtakes
        /// earlier buffered ones. Only an active connection with no queue gets delivery, outside
        /// the lock and with the caller's token.
        /// </summary>
        private async Task TryAddPacketAsync(ConnectionHandle connectionHandle, QueuedAttPackage packet, CancellationToken cancellationToken)
        {
            lock (_queueLock)
            {
                if (_queuedPackages.TryGetValue(connectionHandle.Value, out List<QueuedAttPackage>? packets))
                {
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace($"Queuing ATT packet for connection: {connectionHandle}: {packet}");
                    }
                    packets.Add(packet);
                    return;
                }

                if (!_activatedConnections.Contains(connectionHandle.Value))
                {
                    Logger.Debug($"Received ATT packet for not registered connection. Registering connection: {connectionHandle}");
                    _queuedPackages[connectionHandle.Value] = new List<QueuedAttPackage> { packet };
                    return;
                }
            }

            await OnPacketDispatchAsync(connectionHandle, packet.Data, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Only clears the callback, leaving the queues and the activated set in place.
        /// </summary>
        public void Dispose()
        {
            OnPacketDispatchAsync = null!;
        }
    }
}
