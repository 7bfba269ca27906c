/*
 * Keeps the live connections in a dictionary keyed by connection handle, guarded by a single-count
 * semaphore. Every lookup, add and remove waits on it for at most ten seconds. Adding and removing
 * also keep running counts of high- and low-priority connections. Each change is made under the
 * lock, and the lock is released before OnConnectionAdded or OnConnectionRemoved is raised.
 * Because the semaphore is not re-entrant, this order lets handlers call back into the list
 * without blocking on a lock their own caller still holds. Count, Any and Dispose touch the
 * dictionary without taking the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI
{
    public sealed class ConnectionList : IConnectionListUpdater
    {
        /// <summary>
        /// Shared wait limit for every acquisition of _connectionLock, both the synchronous and the
        /// async ones.
        /// </summary>
        private readonly TimeSpan ConnectionLockTimeout = TimeSpan.FromSeconds(10d);
        private readonly Dictionary<ConnectionHandle, IConnection> _connections;
        /// <summary>
        /// A SemaphoreSlim is used rather than a lock statement because the async methods await it,
        /// and a lock statement cannot span an await.
        /// </summary>
        private readonly SemaphoreSlim _connectionLock;

        /// <summary>
        /// Null until the first add; it is read only to log a handle that is lower than the
        /// previous one.
        /// </summary>
        private ConnectionHandle? _lastAddedhandle;

        private static ILogger Logger => LogManager.GetLogger<ConnectionList>();

        public event AsyncEventHandler<ConnectionAdddedEventArgs> OnConnectionAdded;

        public event AsyncEventHandler<ConnectionRemovedEventArgs> OnConnectionRemoved;

        /// <summary>
        /// Kept in step by add and remove rather than counted from the dictionary, so every change
        /// to _connections must adjust one of the two counters.
        /// </summary>
        public int NumberOfHighPriorityConnections { get; private set; }

        public int NumberOfLowPriorityConnections { get; private set; }

        public int Count => _connections.Count;

        public ConnectionList()
        {
            _connectionLock = new SemaphoreSlim(1, 1);
            _connections = new Dictionary<ConnectionHandle, IConnection>();
        }

        public IConnection GetConnection(ConnectionHandle connectionHandle)
        {
            // Wait returns false when ten seconds pass without acquiring the semaphore.
            if (!_connectionLock.Wait(ConnectionLockTimeout))
            {
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "GetConnection", "Connection lock timeout: {0}", new object[1] { connectionHandle });
            }

            IConnection value;
            try
            {
                // An unknown handle is an error here, whereas TryGetConnection returns null for
                // the same case.
                if (!_connections.TryGetValue(connectionHandle, out value))
                {
                    HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "GetConnection", "Unknown connection: {0}", new object[1] { connectionHandle });
                }
            }
            finally
            {
                _connectionLock.Release();
            }

            return value;
        }

        public IConnection TryGetConnection(ConnectionHandle connectionHandle)
        {
            if (!_connectionLock.Wait(ConnectionLockTimeout))
            {
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "TryGetConnection", "Connection lock timeout: {0}", new object[1] { connectionHandle });
            }

            IConnection value;
            try
            {
                if (!_connections.TryGetValue(connectionHandle, out value))
                {
                    // Returning inside try still runs the finally block, so the semaphore is
                    // released on the not-found path too.
                    return null;
                }
            }
            finally
            {
                _connectionLock.Release();
            }

            return value;
        }

        public async Task<IConnection> TryGetConnectionByAddressAsync(Address address, CancellationToken cancellationToken)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            // If the token is cancelled, WaitAsync throws before the semaphore is acquired, so
            // nothing needs releasing.
            if (!(await _connectionLock.WaitAsync(ConnectionLockTimeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)))
            {
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "TryGetConnectionByAddress", "Connection lock timeout");
            }

            try
            {
                // Linear scan over all connections; it returns the first match, or null when no
                // peer address is equal.
                return _connections.Values.FirstOrDefault((IConnection connection) => connection.PeerAddress == address);
            }
            finally
            {
                _connectionLock.Release();
            }
        }

        public async Task AddConnectionAsync(IConnection connection, CancellationToken cancellationToken)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            if (!(await _connectionLock.WaitAsync(ConnectionLockTimeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)))
            {
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "AddConnection", "Connection lock timeout: {0}", new object[1] { connection.ConnectionHandle });
            }

            try
            {
                // Re-adding the same instance is a no-op that changes no counter and raises no
                // event. A different instance under the same handle disposes the stored one and
                // takes its place.
                if (_connections.TryGetValue(connection.ConnectionHandle, out var value))
                {
                    if (value == connection)
                    {
                        return;
                    }

                    value.Dispose();
                }

                _connections[connection.ConnectionHandle] = connection;
                if (connection.IsHighPriority)
                {
                    NumberOfHighPriorityConnections++;
                }
                else
                {
                    NumberOfLowPriorityConnections++;
                }

                // The check and log only record a handle lower than the last one; for example, 3
                // after 100 is logged. Storage of the connection is unchanged either way.
                if (_lastAddedhandle.HasValue && connection.ConnectionHandle.Value < _lastAddedhandle.Value.Value)
                {
                    Logger.Debug("NoahLINK Wireless handle wrap-around. Last seen handle was: {0}. Current handle is: {1}", _lastAddedhandle, connection.ConnectionHandle);
                }

                _lastAddedhandle = connection.ConnectionHandle;
            }
            finally
            {
                _connectionLock.Release();
            }

            // Raised after the finally block has released the lock, so a handler may call
            // GetConnection or RemoveConnectionAsync.
            await OnConnectionAddedReceivedAsync(connection, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<IConnection> RemoveConnectionAsync(ConnectionHandle connectionHandle, bool throwOnUnknownHandle, bool disposeConnection, CancellationToken cancellationToken)
        {
            if (!(await _connectionLock.WaitAsync(ConnectionLockTimeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)))
            {
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "RemoveConnection", "Connection lock timeout: {0}", new object[1] { connectionHandle });
            }

            IConnection oldConnection;
            try
            {
                // When the handle is absent, TryGetValue leaves oldConnection null, which drives
                // the choice after the lock is released.
                if (_connections.TryGetValue(connectionHandle, out oldConnection))
                {
                    if (oldConnection.IsHighPriority)
                    {
                        NumberOfHighPriorityConnections--;
                    }
                    else
                    {
                        NumberOfLowPriorityConnections--;
                    }

                    // With disposeConnection false, the caller gets back a live connection and
                    // decides its lifetime.
                    if (disposeConnection)
                    {
                        oldConnection.Dispose();
                    }

                    _connections.Remove(connectionHandle);
                }
            }
            finally
            {
                _connectionLock.Release();
            }

            // An unknown handle raises no event; it throws only when the caller asked for that.
            // Either way, the lock is already released.
            if (oldConnection != null)
            {
                await OnConnectionRemovedReceivedAsync(oldConnection, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (throwOnUnknownHandle)
            {
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "RemoveConnection", "Unknown connection Connection Handle: {0}", new object[1] { connectionHandle });
            }

            return oldConnection;
        }

        public async Task RemoveAllConnectionsAsync(CancellationToken cancellationToken)
        {
            // Unlike the other methods, a timeout here returns quietly and leaves the list
            // unchanged. Cancellation still throws from WaitAsync.
            if (!(await _connectionLock.WaitAsync(ConnectionLockTimeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)))
            {
                return;
            }

            // A snapshot is taken before clearing, so the removed events can still be raised once
            // the dictionary is empty and the lock is free.
            List<IConnection> oldConnections = _connections.Values.ToList();
            try
            {
                foreach (IConnection item in _connections.Values)
                {
                    item.Dispose();
                }

                _connections.Clear();
                NumberOfHighPriorityConnections = 0;
                NumberOfLowPriorityConnections = 0;
            }
            finally
            {
                _connectionLock.Release();
            }

            // Handlers are awaited one connection at a time. Each receives only the handle of a
            // connection that has already been disposed.
            foreach (IConnection item2 in oldConnections)
            {
                await OnConnectionRemovedReceivedAsync(item2, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        public bool Any()
        {
            return _connections.Count > 0;
        }

        public string GetStats()
        {
            return $"Number of Low/High Connections : {NumberOfLowPriorityConnections} / {NumberOfHighPriorityConnections}";
        }

        private async Task OnConnectionAddedReceivedAsync(IConnection connection, CancellationToken cancellationToken)
        {
            // The event-args factory captures the connection, so handlers receive the same
            // instance that was stored.
            await EventHelpers.InvokeUserEventAsync(this, "OnConnectionAdded", OnConnectionAdded, () => new ConnectionAdddedEventArgs(connection), InvokeMethodAsync.Sequential, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task OnConnectionRemovedReceivedAsync(IConnection connection, CancellationToken cancellationToken)
        {
            // Only the handle is passed on, so handlers cannot reach the removed connection object
            // through the event args.
            await EventHelpers.InvokeUserEventAsync(this, "OnConnectionRemoved", OnConnectionRemoved, () => new ConnectionRemovedEventArgs(connection.ConnectionHandle), InvokeMethodAsync.Sequential, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Clears the dictionary and detaches all handlers without taking the lock, disposing the
        /// stored connections, resetting the counters or raising removed events.
        /// </summary>
        public void Dispose()
        {
            _connections.Clear();
            OnConnectionAdded = null;
            OnConnectionRemoved = null;
        }
    }
}
