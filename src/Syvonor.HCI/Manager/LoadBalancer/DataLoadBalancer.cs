/*
 * Shares a limited pool of controller data buffers among the open connections and hands out
 * outgoing data one chunk at a time. Each connection entry keeps a FIFO of DataToSend items, a
 * per-connection ceiling set by the allocation strategy, and a count of its chunks in flight.
 * GetDataToSend scans the entries round-robin and also counts chunks globally against
 * _maxDataBuffers. FreeUpDataBuffer returns buffers once they are done, and AddConnection must
 * come before AddDataToSend for a handle, or the data is only logged and dropped. _connectionsLock
 * guards the dictionary and each entry's own lock guards its in-flight count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using JetBrains.Annotations;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager.LoadBalancer
{
    public class DataLoadBalancer : IDataLoadBalancer
    {
        #region Fields and ctor

        /// <summary>
        /// Global cap on chunks handed out and not yet freed. It is also passed to the strategy as
        /// the pool size.
        /// </summary>
        private int _maxDataBuffers;
        /// <summary>
        /// Chunks handed out by GetDataToSend and not yet freed. It is raised with Interlocked
        /// outside the lock and lowered in FreeUpDataBuffer, and may drop below zero, which is only
        /// logged.
        /// </summary>
        private int _totalDataBuffersInUse;
        /// <summary>
        /// Index, in the dictionary's enumeration order, where the next round-robin scan starts. A
        /// removal can shift which connection it points at.
        /// </summary>
        private int _currentEntry;
        private readonly Dictionary<ConnectionHandle, ConnectionEntry> _connections;
        private readonly IBufferAllocationStrategy _allocationStrategy;
        private readonly IRemovedConnectionCache _removedConnectionCache;
        private readonly object _connectionsLock;

        /// <summary>
        /// The checks allow one more than this value, so six connections pass and a seventh throws.
        /// </summary>
        private const int _maxAllowedConnections = 5;
        /// <summary>
        /// Set by every constructor run, so the static accessor reports the most recently built
        /// balancer.
        /// </summary>
        private static DataLoadBalancer _instance;

        private static ILogger Logger => LogManager.GetLogger<DataLoadBalancer>();

        public static ConnectEntryStats[] GetLoadBalancerStats()
        {
            return _instance.GetStats();
        }
       
        public DataLoadBalancer([NotNull] IBufferAllocationStrategy strategy, [NotNull] IRemovedConnectionCache removedConnectionCache, int maxDataBuffers)
        {
            if (maxDataBuffers < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDataBuffers));
            }

            _maxDataBuffers = maxDataBuffers;

            _allocationStrategy = strategy ?? throw new ArgumentNullException(nameof(strategy));

            _removedConnectionCache = removedConnectionCache ?? throw new ArgumentNullException(nameof(removedConnectionCache));

            _connections = new Dictionary<ConnectionHandle, ConnectionEntry>();
            _connectionsLock = new object();

            // Registering here is what lets GetLoadBalancerStats reach this instance without a
            // reference.
            _instance = this;
        }

        #endregion

        #region IDataLoadBalancer

        /// <summary>
        /// Returns one chunk from the next connection able to send, or null. It walks at most one
        /// full cycle starting at _currentEntry and counts each chunk it returns against the global
        /// cap.
        /// </summary>
        public FetchedDataToSend GetDataToSend()
        {
                if (_connections.Count == 0)
                {
                    return null;
                }

                // No need to fetch any data if we are already stalled to the max
                if (_totalDataBuffersInUse >= _maxDataBuffers)
                {
                    return null;
                }

                // The scan ends when the index wraps back to this start.
                int startIdx = _currentEntry;
                do
                {
                    byte[] data;
                    ConnectionHandle connectionHandle;
                    KeyValuePair<ConnectionHandle, ConnectionEntry> connEntry;

                    // We need to make sure that we never run into some index-out-of-range exception
                    //  which may occur if the entry is removed during we are fetching the iterator item
                    lock (_connectionsLock)
                    {
                        // The dictionary may have shrunk since the index was set. Wrap to 0, or
                        // leave the loop and return null if it is now empty.
                        if (_currentEntry >= _connections.Count)
                        {
                            if (_connections.Count == 0)
                            {
                                break;
                            }

                            _currentEntry = 0;
                        }

                        // ElementAt enumerates from the start, so each pick is linear in the
                        // connection count.
                        connEntry = _connections.ElementAt(_currentEntry);

                        connectionHandle = connEntry.Key;

                        // Null here covers both an empty queue and a connection at its ceiling,
                        // which the entry marks as stalled.
                        data = connEntry.Value.TryGetDataToSend();
                    }

                    // The index moves on whether or not data was found, so the next call starts at
                    // the following connection. With three connections and the index at 1, sending
                    // from connection 1 leaves the index at 2.
                    AdvanceEntryIndex();

                    // Have we found something to send?
                    if (data != null)
                    {
                        FetchedDataToSend fetchedData = new FetchedDataToSend(connectionHandle, data);

                        // Raised here without the lock, which is why FreeUpDataBuffer lowers it
                        // with Interlocked too.
                        Interlocked.Increment(ref _totalDataBuffersInUse);

                        return fetchedData;
                    }
                    
                    // Make sure that we don't run into an infinite loop even if 
                    //  first index is somehow index-out-of-range
                    int fetchListLength = _connections.Count;
                    // If the start was 4 and only 3 connections remain, the start becomes 2, so
                    // the loop can still end.
                    if (startIdx >= fetchListLength)
                    {
                        startIdx = Math.Max(fetchListLength - 1, 0);
                    }
                } while (_currentEntry != startIdx);

                // One full cycle passed without any entry offering data.
                return null;
        }
        
        /// <summary>
        /// Lowers the global and per-connection in-flight counts by delta. unstalled is true when
        /// the entry was stalled before this call, so the caller knows it may send again. For a
        /// handle no longer present, delta goes to the remaining entries as extra allocation.
        /// </summary>
        public void FreeUpDataBuffer(ConnectionHandle connectionHandle, int delta, out bool unstalled)
        {
            Logger.Debug("#LOAD-BALANCER# FreeUpDataBuffer: {0}, delta: {1}", connectionHandle, delta);
            unstalled = false;

            lock (_connectionsLock)
            {
                // Interlocked is needed even under the lock because GetDataToSend raises the count
                // without it.
                Interlocked.Add(ref _totalDataBuffersInUse, -delta);

                if (_totalDataBuffersInUse < 0)
                {
                    Logger.Warn("FreeUpDataBuffer: _totalDataBuffersInUse below 0 !");
                }

                ConnectionEntry connEntry = GetEntry(connectionHandle);
                if (connEntry != null)
                {
                    // Read before entry.FreeUpDataBuffer, which clears Stalled, so the flag
                    // reflects the earlier state.
                    if (connEntry.Stalled)
                    {
                        unstalled = true;
                    }

                    connEntry.FreeUpDataBuffer(delta);
                }
                else
                {
                    // With no entry, the freed buffers raise the remaining connections'
                    // allocations, up to their maximum.
                    AdjustMaxBuffersFromUnknownHandle(delta);
                }
            }
        }

        public void FreeUpAllDataBuffers(ConnectionHandle connectionHandle)
        {
            // Passes the connection's own in-use count as delta, so the global count is lowered
            // only by the buffers this connection actually holds.
            lock (_connectionsLock)
            {
                // An unknown handle gives 0. FreeUpDataBuffer then leaves the global count
                // unchanged and AdjustMaxBuffersFromUnknownHandle returns at once. The lock is
                // re-entered inside that call, which Monitor allows.
                int buffersInUse = GetEntry(connectionHandle)?.BuffersInUse ?? 0;
                FreeUpDataBuffer(connectionHandle, buffersInUse, out bool _);
            }
        }

        /// <summary>
        /// Queues data on its connection's entry. It throws on null, and for an unknown handle it
        /// only logs a warning.
        /// </summary>
        public void AddDataToSend(DataToSend dataToSend)
        {
            if (dataToSend == null)
            {
                throw new ArgumentNullException(nameof(dataToSend));
            }

            lock (_connectionsLock)
            {
                ConnectionEntry connectionEntry = GetEntry(dataToSend.ConnectionHandle);

                // We normally store data in response to data that has been send..
                if (connectionEntry != null)
                {
                    connectionEntry.AddDataToQueue(dataToSend);
                }
                else
                {
                    // No handle found - warn
                    Logger.Warn("Trying to send data to unknown Connection Handle: {0}", dataToSend.ConnectionHandle);
                }
            }
        }

        /// <summary>
        /// Returns 0 for a handle that has no entry.
        /// </summary>
        public int GetQueueLength(ConnectionHandle connectionHandle)
        {
            ConnectionEntry connectionEntry;
            lock (_connectionsLock)
            {
                connectionEntry = GetEntry(connectionHandle);
            }

            return connectionEntry?.GetQueueLength() ?? 0;
        }

        /// <summary>
        /// Creates the entry and reallocates buffers across all connections, resetting each one's
        /// current allocation to its new maximum. Dictionary.Add throws ArgumentException if the
        /// handle is already present.
        /// </summary>
        public void AddConnection(ConnectionHandle connectionHandle, ConnectionPriority connectionPriority)
        {
            // Already known condition?
            bool removedFound = false;

            lock (_connectionsLock)
            {
                if (!removedFound)
                {
                    _connections.Add(connectionHandle, new ConnectionEntry(connectionHandle, connectionPriority));
                    
                    DoReallocation();
                }
            }

            if (removedFound)
            {
                Logger.Warn("Connection was already in removed-connection-list. Connection Handle: {0}", connectionHandle);
                return;
            }

            // A handle value of 0 is only tagged as data echo in the log.
            bool isDataTest = connectionHandle.Value == 0;
            Logger.Debug("#LOAD-BALANCER# Add connection {0}, High: {1}{2}", connectionHandle, connectionPriority > 0, isDataTest ? " (DATA ECHO)" : "");
        }

        /// <summary>
        /// Removing an unknown handle changes nothing in the dictionary, but the reallocation still
        /// runs.
        /// </summary>
        public void RemoveConnection(ConnectionHandle connectionHandle)
        {
            Logger.Debug("#LOAD-BALANCER# Remove connection {0}", connectionHandle);

            lock (_connectionsLock)
            {
                // Remove entry and reset current entry to 0 if it is out of range
                _connections.Remove(connectionHandle);

                DoReallocation();

                // Keeps the round-robin index inside the smaller dictionary, so GetDataToSend does
                // not start past the end.
                if (_currentEntry >= _connections.Count)
                {
                    _currentEntry = 0;
                }
            }
        }
        
        #endregion

        /// <summary>
        /// Snapshot of every entry taken under the lock, so the array stays consistent while
        /// connections change.
        /// </summary>
        public ConnectEntryStats[] GetStats()
        {
            ConnectEntryStats[] stats;
            lock (_connectionsLock)
            {
                stats = _connections.Select(c => new ConnectEntryStats(c.Key,
                    c.Value.QueueSize, c.Value.EntriesSend, c.Value.BuffersInUse, c.Value.BuffersAllocated, c.Value.BuffersAllocatedMax, c.Value.IsHighPriority)).ToArray();
            }

            return stats;
        }
        #region Private functions

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsInRemovedConnections(ConnectionHandle connectionHandle)
        {
            return _removedConnectionCache.IsKnown(connectionHandle);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AddToRemovedConnections(ConnectionHandle connectionHandle)
        {
            _removedConnectionCache.AddConnection(connectionHandle);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ConnectionEntry GetEntry(ConnectionHandle connectionHandle)
        {
            _connections.TryGetValue(connectionHandle, out ConnectionEntry connEntry);

            return connEntry;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AdvanceEntryIndex()
        {
            _currentEntry++;
            if (_currentEntry >= _connections.Count)
            {
                _currentEntry = 0;
            }
        }

        /// <summary>
        /// Hands freed buffers to the entries one at a time, one per entry per pass, skipping
        /// entries already at their maximum. For example, with delta 3 and two entries each one
        /// below max, the first pass gives each one buffer, the second finds none to raise and
        /// returns with 1 left unused.
        /// </summary>
        private void AdjustMaxBuffersFromUnknownHandle(int delta)
        {
            lock (_connectionsLock)
            {
                while (delta > 0)
                {
                    bool increased = false;
                    foreach (ConnectionEntry entry in _connections.Values)
                    {
                        if (entry.BuffersAllocated >= entry.BuffersAllocatedMax)
                        {
                            continue;
                        }

                        entry.BuffersAllocated++;
                        delta--;

                        // Shortcut for faster return
                        if (delta == 0)
                        {
                            return;
                        }

                        increased = true;
                    }

                    // Shortcut for faster return
                    if (!increased)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Counts high- and low-priority connections, sizes one array slot per connection, and lets
        /// the strategy fill the slots. It then checks the totals and assigns the slots back to the
        /// entries.
        /// </summary>
        private void DoReallocation()
        {
            lock (_connectionsLock)
            {
                // Take account to number of high priority connections versus low priority

                int[] highPriority = new int[_connections.Values.Count(c => c.IsHighPriority)];
                // Arrays start at zero, so any slot the strategy leaves untouched means a zero
                // allocation.
                int[] lowPriority = new int[_connections.Values.Count(c => c.IsHighPriority == false)];

                // We can only support max number of connections since we depend on the HCI layer to broadcase
                //  new events as they occur (more advertising events and so on) !
                if (highPriority.Length + lowPriority.Length > (_maxAllowedConnections + 1))
                {
                    // Up to six connections pass this check.
                    Logger.Error("Load balancer error: Low + High exceeding max");
                    throw new InvalidOperationException("Load balancer error: Low + High exceeding max");
                }

                // The strategy writes the counts into these arrays in place.
                _allocationStrategy.ReallocateBuffers(_maxDataBuffers, highPriority, lowPriority);
                // The sum may reach one above the maximum. With 10 buffers, a total of 11 passes
                // and 12 throws.
                if (highPriority.Sum() + lowPriority.Sum() > (_maxDataBuffers + 1))
                {
                    Logger.Error("Internal error: Sum of Low + High exceeding max");
                    throw new InvalidOperationException("Internal error: Sum of Low + High exceeding max");
                }

                int highPrioCounter = 0;
                int lowPrioCounter = 0;
                // The slots are handed out in enumeration order, the same order the counts were
                // taken in. Setting BuffersAllocated to the maximum also drops any extra buffers
                // given by AdjustMaxBuffersFromUnknownHandle.
                foreach (ConnectionEntry entry in _connections.Values)
                {
                    entry.BuffersAllocatedMax = entry.IsHighPriority ? highPriority[highPrioCounter++] : lowPriority[lowPrioCounter++];
                    entry.BuffersAllocated = entry.BuffersAllocatedMax;
                }
            }

            DumpStats();
        }
        /// <summary>
        /// Same flow as DoReallocation, but with three classes keyed on ConnectionPriority and the
        /// strategy's ReallocateBuffersCss.
        /// </summary>
        private void DoReallocationCss()
        {
            lock (_connectionsLock)
            {
                // Take account to number of high priority connections versus low priority

                int[] lowPriority = new int[_connections.Values.Count(c => c.ConnectionPriority == ConnectionPriority.Low)];
                int[] highPriority = new int[_connections.Values.Count(c => c.ConnectionPriority == ConnectionPriority.High)];
                int[] highThroughputPriority = new int[_connections.Values.Count(c => c.ConnectionPriority == ConnectionPriority.HighThroughput)];

                // We can only support max number of connections since we depend on the HCI layer to broadcase
                //  new events as they occur (more advertising events and so on) !
                if (lowPriority.Length + highPriority.Length + highThroughputPriority.Length > (_maxAllowedConnections + 1))
                {
                    Logger.Error("Load balancer error: Low + High exceeding max");
                    throw new InvalidOperationException("Load balancer error: Low + High exceeding max");
                }

                _allocationStrategy.ReallocateBuffersCss(_maxDataBuffers, lowPriority, highPriority, highThroughputPriority);
                if (lowPriority.Sum() + highPriority.Sum() + highThroughputPriority.Sum() > (_maxDataBuffers + 1))
                {
                    Logger.Error("Internal error: Sum of Low + High exceeding max");
                    throw new InvalidOperationException("Internal error: Sum of Low + High exceeding max");
                }

                int lowPrioCounter = 0;
                int highPrioCounter = 0;
                int highThroughputPrioCounter = 0;

                foreach (ConnectionEntry entry in _connections.Values)
                {
                    if (entry.ConnectionPriority == ConnectionPriority.Low)
                    {
                        entry.BuffersAllocatedMax = lowPriority[lowPrioCounter++];
                    }
                    else if(entry.ConnectionPriority == ConnectionPriority.High)
                    {
                        entry.BuffersAllocatedMax = highPriority[highPrioCounter++];
                    }
                    else if (entry.ConnectionPriority == ConnectionPriority.HighThroughput)
                    {
                        entry.BuffersAllocatedMax = highThroughputPriority[highThroughputPrioCounter++];
                    }

                    entry.BuffersAllocated = entry.BuffersAllocatedMax;
                }
            }

            DumpStats();
        }

        #endregion

        /// <summary>
        /// Only stores the new cap. Allocations change at the next reallocation, while
        /// GetDataToSend uses the new cap on its next call.
        /// </summary>
        public void UpdateMaxDataBuffers(int maxNumDataBuffers)
        {
            if (maxNumDataBuffers <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxNumDataBuffers));
            }

            _maxDataBuffers = maxNumDataBuffers;
        }

        /// <summary>
        /// Changes the priority only of entries already marked high priority; low-priority entries
        /// in the list are left as they are. It then reallocates by three classes after releasing
        /// the lock, since DoReallocationCss takes it again itself.
        /// </summary>
        public void UpdateConnections(KeyValuePair<ConnectionHandle, ConnectionPriority>[] connHandleConnPrioPairs)
        {
            lock (_connectionsLock)
            {
                foreach (var connHandleConnPrioPair in connHandleConnPrioPairs)
                {
                    if (_connections.TryGetValue(connHandleConnPrioPair.Key, out ConnectionEntry connEntry))
                    {
                        if (connEntry.IsHighPriority)
                        {
                            Logger.Debug($"UpdateConnections: handle: {connHandleConnPrioPair.Key}, prio: {connHandleConnPrioPair.Value}");

                            if (connEntry.ConnectionPriority != connHandleConnPrioPair.Value)
                                connEntry.UpdatePriority(connHandleConnPrioPair.Value);
                        }
                    }
                    else
                    {
                        Logger.Warn($"No connection with handle: {connHandleConnPrioPair.Key} available for updating its priority.");
                    }
                }
            }

            DoReallocationCss();
        }

        private void DumpStats()
        {
            ConnectEntryStats[] stats = GetStats();

            foreach (var stat in stats)
            {
                Logger.Debug("#LOAD-BALANCER#     - {0}", stat);
            }
        }

        /// <summary>
        /// Per-connection FIFO of DataToSend items together with its allocation numbers. _lock
        /// guards only _buffersInUse; the balancer touches the queue while holding
        /// _connectionsLock.
        /// </summary>
        private class ConnectionEntry
        {
            private readonly Queue<DataToSend> _queue;
            private readonly ConnectionHandle _connectionHandle;

            private readonly object _lock;

            private int _buffersInUse;
            private long _entriesSend;

            private bool _isHighPriority;
            private ConnectionPriority _connectionPriority;
            public bool IsHighPriority => _isHighPriority;
            public ConnectionPriority ConnectionPriority => _connectionPriority;

            public ConnectionEntry(ConnectionHandle connectionHandle, ConnectionPriority connectionPriority)
            {
                _connectionHandle = connectionHandle;
                _connectionPriority = connectionPriority;
                // Any priority above the enum's zero value counts as high.
                _isHighPriority = connectionPriority > 0;
                _queue = new Queue<DataToSend>();
                _lock = new object();
            }

            public int QueueSize => _queue.Count;
            public long EntriesSend => _entriesSend;

            public int BuffersInUse
            {
                get
                {
                    lock (_lock)
                    {
                        return _buffersInUse;
                    }
                }
            }

            /// <summary>
            /// Current ceiling on this connection's chunks in flight. It starts at
            /// BuffersAllocatedMax and is only raised toward it.
            /// </summary>
            public int BuffersAllocated { get; set; }

            public int BuffersAllocatedMax { get; set; }

            /// <summary>
            /// Set when a send attempt hits the ceiling and cleared by the next FreeUpDataBuffer.
            /// </summary>
            public bool Stalled { get; internal set; }

            public void UpdatePriority(ConnectionPriority connectionPriority)
            {
                _connectionPriority = connectionPriority;
                // The allocation stays as it was until the caller reallocates.
                _isHighPriority = connectionPriority > 0;
            }


            public void FreeUpDataBuffer(int delta)
            {
                lock (_lock)
                {
                    // Clamped at 0, so freeing more than is in use leaves the count at zero rather
                    // than negative.
                    _buffersInUse -= delta;
                    if (_buffersInUse < 0)
                    {
                        Logger.Warn($"FreeUpDataBuffer entry (Connection Handle: {_connectionHandle}): BuffersInUse got below 0! Resetting to 0");
                        _buffersInUse = 0;
                    }

                    if (Stalled)
                    {
                        Stalled = false;
                        Logger.Warn($"FreeUpDataBuffer entry (Connection Handle: {_connectionHandle}): Send unstalled!");
                    }
                }
            }

            /// <summary>
            /// Takes the next chunk of the item at the head of the queue and counts it as one
            /// buffer in use. With BuffersAllocated 2 and 2 in use, it marks the entry stalled and
            /// returns null.
            /// </summary>
            public byte[] TryGetDataToSend()
            {
                // An empty queue returns before the lock, so it never sets Stalled.
                if (_queue.Count == 0)
                {
                    return null;
                }

                lock (_lock)
                {
                    if (_buffersInUse >= BuffersAllocated)
                    {
                        Stalled = true;
                        Logger.Warn($"TryGetDataToSend entry (Connection Handle: {_connectionHandle}): Send stalled!");
                        return null;
                    }
                }
                
                DataToSend dataToSend = _queue.Peek();

                // The item stays at the head until its last chunk is taken, so one large item is
                // sent over several calls.
                byte[] data = dataToSend.GetNextChunk();

                if (!dataToSend.AnyDataToSend)
                {
                    dataToSend.SignalDataSend();
                    _queue.Dequeue();
                    dataToSend.Dispose();

                    // Counts finished items, not chunks.
                    _entriesSend++;
                }

                lock (_lock)
                {
                    _buffersInUse++;
                }

                return data;
            }

            public void AddDataToQueue(DataToSend dataToSend)
            {
                _queue.Enqueue(dataToSend);
            }

            public int GetQueueLength()
            {
                return _queue.Count;
            }
        }
    }
}
