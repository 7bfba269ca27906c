using Syvonor.Core.Domain;

namespace Syvonor.HCI
{
    /// <summary>
    /// Holds a set of connections handles that were recently closed.
    /// </summary>
    public interface IRemovedConnectionCache
    {
        /// <summary>
        /// Number of handles currently held.
        /// </summary>
        int Count { get; }
        /// <summary>
        /// Lets late events for a closed handle be told apart from events for a handle that was
        /// never known.
        /// </summary>
        bool IsKnown(ConnectionHandle connectionHandle);
        /// <summary>
        /// Adds a handle that was just closed.
        /// </summary>
        void AddConnection(ConnectionHandle connectionHandle);
        /// <summary>
        /// Empties the cache, for example when all connections are reset.
        /// </summary>
        void Clear();
    }
}
