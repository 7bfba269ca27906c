/*
 * Holds an immutable snapshot of one connection's load-balancer counters (queue length, packets
 * sent, buffer use and priority) and formats it on one line for logs.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.LoadBalancer
{
    /// <summary>
    /// The load balancer's counters for one connection.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConnectEntryStats
    {
        public ConnectionHandle ConnectionHandle { get; }
        public int QueueSize { get; }
        /// <summary>
        /// Stored as a long, which gives the running sent total a far larger range than the int
        /// counters around it.
        /// </summary>
        public long EntriesSend { get; }
        /// <summary>
        /// The three buffer figures print together as in-use/allocated/max, e.g. "2/4/6".
        /// </summary>
        public int BuffersInUse { get; }
        public int BuffersAllocated { get; }
        public int BuffersAllocatedMax { get; }
        public bool IsHighPriority { get; }

        public ConnectEntryStats(ConnectionHandle connectionHandle, int queueSize, long entriesSend, int buffersInUse, int buffersAllocated, int buffersAllocatedMax, bool isHighPriority)
        {
            ConnectionHandle = connectionHandle;
            QueueSize = queueSize;
            EntriesSend = entriesSend;
            BuffersInUse = buffersInUse;
            BuffersAllocated = buffersAllocated;
            BuffersAllocatedMax = buffersAllocatedMax;
            IsHighPriority = isHighPriority;
        }

        public override string ToString()
        {
            return $"Connection Handle: {ConnectionHandle}, Queue: {QueueSize}, Sent: {EntriesSend}, Buffers in use/allocated/max: {BuffersInUse}/{BuffersAllocated}/{BuffersAllocatedMax}, High-Priority: {IsHighPriority}";
        }
    }
}
