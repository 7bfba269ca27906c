using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// The live connections, keyed by handle.
    /// </summary>
    public interface IConnectionList : IDisposable
    {
        event AsyncEventHandler<ConnectionAdddedEventArgs> OnConnectionAdded;

        event AsyncEventHandler<ConnectionRemovedEventArgs> OnConnectionRemoved;

        int NumberOfHighPriorityConnections { get; }

        int NumberOfLowPriorityConnections { get; }

        int Count { get; }

        /// <summary>
        /// Throws for an unknown handle.
        /// </summary>
        IConnection GetConnection(ConnectionHandle connectionHandle);

        /// <summary>
        /// Returns null for an unknown handle.
        /// </summary>
        IConnection TryGetConnection(ConnectionHandle connectionHandle);

        Task<IConnection> TryGetConnectionByAddressAsync(Address address, CancellationToken cancellationToken);

        bool Any();

        string GetStats();
    }
}
