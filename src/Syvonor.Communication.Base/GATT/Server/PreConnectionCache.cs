/*
 * Keeps a connected flag and a queue of parked events for each connection handle. An entry is
 * created on first use by any method and is never removed. A connect hands the parked queue to the
 * caller and installs an empty one, while a disconnect discards the parked queue.
 */
using System.Collections.Concurrent;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class PreConnectionCache
    {
        public class ConnCacheInternal
        {
            public ConnectionHandle _connHandle;
            public bool _connected;
            /// <summary>
            /// Replaced, not cleared in place, so a queue returned by SetConnected keeps exactly
            /// the events parked up to the swap.
            /// </summary>
            public BlockingCollection<IncomingEvent> _queue;

            public ConnCacheInternal(ConnectionHandle connHandle)
            {
                _connHandle = connHandle;
                _connected = false;
                _queue = new BlockingCollection<IncomingEvent>();
            }
        }

        private ConcurrentDictionary < ConnectionHandle, ConnCacheInternal > _dict;

        public PreConnectionCache()
        {
            _dict = new ConcurrentDictionary<ConnectionHandle, ConnCacheInternal>();
        }

        /// <summary>
        /// Returns the parked events, possibly none, and marks the handle connected; a handle never
        /// seen before gets a new entry first.
        /// </summary>
        public BlockingCollection<IncomingEvent> SetConnected(ConnectionHandle connHandle)
        {
            if (!_dict.ContainsKey(connHandle))
            {
                _dict.TryAdd(connHandle, new ConnCacheInternal(connHandle));
            }

            _dict[connHandle]._connected = true;
            BlockingCollection<IncomingEvent> returnedQueue = _dict[connHandle]._queue;
            _dict[connHandle]._queue = new BlockingCollection<IncomingEvent>();
            return returnedQueue;
        }

        /// <summary>
        /// Events parked at disconnect are disposed with their queue and never replayed.
        /// </summary>
        public void SetDisconnected(ConnectionHandle connHandle)
        {
            if (!_dict.ContainsKey(connHandle))
            {
                _dict.TryAdd(connHandle, new ConnCacheInternal(connHandle));
            }

            _dict[connHandle]._connected = false;
            BlockingCollection<IncomingEvent> currentqueue = _dict[connHandle]._queue;
            _dict[connHandle]._queue = new BlockingCollection<IncomingEvent>();
            currentqueue.CompleteAdding();
            currentqueue.Dispose();
        }

        public bool IsConnected(ConnectionHandle connHandle)
        {
            ConnCacheInternal connInternal;
            // An unknown handle reports false.
            return _dict.TryGetValue(connHandle, out connInternal) && (connInternal._connected);
        }

        public void AddIncomingEvent(ConnectionHandle connHandle, IncomingEvent ev)
        {
            if (!_dict.ContainsKey(connHandle))
            {
                _dict.TryAdd(connHandle, new ConnCacheInternal(connHandle));
            }
            _dict[connHandle]._queue.Add(ev);
        }
    }
}
