/*
 * Computes per-connection buffer shares for a fixed pool by filling caller-supplied arrays in
 * place, one slot per connection. Low-priority slots get a fixed default, and what is left of the
 * pool is split among the higher classes, rounded down, so some buffers can stay unassigned.
 * ReallocateBuffers handles two classes, and ReallocateBuffersCss adds a high-throughput class.
 * Both sum what they assigned and throw if the sum exceeds the pool, after the arrays have already
 * been written.
 */
using System;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager.LoadBalancer.Allocators
{
    public class DataLoadBalancerAllocator : IBufferAllocationStrategy
    {
        /// <summary>
        /// Fetched from LogManager on every access rather than cached in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<DataLoadBalancerAllocator>();

        /// <summary>
        /// Logs the effective pool size: any negative argument, including the default -1, is
        /// reported as the configured default instead.
        /// </summary>
        public DataLoadBalancerAllocator(int maxDataBuffers = -1)
        {
            Logger.Debug("DataLoadBalancerAllocator: Init Max buffers {0}",
                maxDataBuffers >= 0 ? maxDataBuffers : NibelungOptionsDefaults.DefaultMaxNumberOfConnectionDataBuffers);
        }

        /// <summary>
        /// Gives each low-priority connection the default low count and splits the remainder
        /// evenly, rounded down, among high-priority connections. Example: 10 buffers, 2 low at 2
        /// each, 3 high gives floor((10-4)/3) = 2 each.
        /// </summary>
        public void ReallocateBuffers(int numberOfBuffers, int[] highPriority, int[] lowPriority)
        {
            // Running total across both loops, checked against the pool at the end.
            int totalBuffersUsed = 0;
            // Arguments are checked before any slot is written, so a rejected call leaves both
            // arrays untouched.
            if (numberOfBuffers < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfBuffers));
            }

            if (highPriority == null)
            {
                throw new ArgumentNullException(nameof(highPriority));
            }

            if (lowPriority == null)
            {
                throw new ArgumentNullException(nameof(lowPriority));
            }

            Logger.Debug("ReallocateBuffers: low prio conns: {0}, high prio conns: {1}", lowPriority.Length, highPriority.Length);
            for (int idx = 0; idx < lowPriority.Length; idx++)
            {
                // Every low slot gets the same fixed count, however large or small the pool is.
                lowPriority[idx] = NibelungOptionsDefaults.DefaultNumberOfLowPriorityBuffers;
                totalBuffersUsed += lowPriority[idx];
                Logger.Debug("ReallocateBuffers: low prio conn: {0}, low prio buffs: {1}", idx, lowPriority[idx]);
            }

            // An empty high array skips this loop, so the division below never runs with a zero
            // length.
            for (int idx = 0; idx < highPriority.Length; idx++)
            {
                // With no low-priority connections one low share is still held back. Example: 10
                // buffers, default low count 2, 2 high connections gives floor(8/2) = 4 each.
                int lowPrioNumConns = lowPriority.Length > 0 ? lowPriority.Length : 1;
                // The subtraction is done in integers, and only the division is done in double so
                // Math.Floor can round the share down. Example: 11 buffers, 1 low at 2 and 2 high
                // gives floor(9/2.0) = 4 each, leaving one buffer unassigned.
                highPriority[idx] = (int)Math.Floor((numberOfBuffers - lowPrioNumConns * NibelungOptionsDefaults.DefaultNumberOfLowPriorityBuffers) / ((double)highPriority.Length));
                totalBuffersUsed += highPriority[idx];
                Logger.Debug("ReallocateBuffers: high prio conn: {0}, high prio buffs: {1}", idx, highPriority[idx]);
            }

            Logger.Debug("ReallocateBuffers: total buffers used {0}/{1}", totalBuffersUsed, numberOfBuffers);
            // Example: no high connections, 3 low at 2 each and 5 buffers gives 6 > 5; the arrays
            // keep the values already written.
            if (totalBuffersUsed > numberOfBuffers)
            {
                throw new ArgumentOutOfRangeException(nameof(totalBuffersUsed));
            }
        }

        /// <summary>
        /// Without high-throughput connections this behaves like ReallocateBuffers. Otherwise high
        /// connections get the default high count and high-throughput connections split what is
        /// left, rounded down.
        /// </summary>
        public void ReallocateBuffersCss(int numberOfBuffers, int[] lowPriority, int[] highPriority, int[] highThroughputPriority)
        {
            // The argument order differs from ReallocateBuffers: low comes before high here.
            int totalBuffersUsed = 0;
            if (numberOfBuffers < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfBuffers));
            }

            if (lowPriority == null)
            {
                throw new ArgumentNullException(nameof(lowPriority));
            }

            if (highPriority == null)
            {
                throw new ArgumentNullException(nameof(highPriority));
            }

            Logger.Debug("ReallocateBuffers: low prio conns: {0}, high prio conns: {1}", lowPriority.Length, highPriority.Length);
            for (int idx = 0; idx < lowPriority.Length; idx++)
            {
                lowPriority[idx] = NibelungOptionsDefaults.DefaultNumberOfLowPriorityBuffers;
                totalBuffersUsed += lowPriority[idx];
                Logger.Debug("ReallocateBuffers: low prio conn: {0}, low prio buffs: {1}", idx, lowPriority[idx]);
            }

            if (highThroughputPriority.Length == 0)
            {
                for (int idx = 0; idx < highPriority.Length; idx++)
                {
                    int lowPrioNumConns = lowPriority.Length > 0 ? lowPriority.Length : 1;
                    highPriority[idx] = (int)Math.Floor((numberOfBuffers - lowPrioNumConns * NibelungOptionsDefaults.DefaultNumberOfLowPriorityBuffers) / ((double)highPriority.Length));
                    totalBuffersUsed += highPriority[idx];
                    Logger.Debug("ReallocateBuffers: high prio conn: {0}, high prio buffs: {1}", idx, highPriority[idx]);
                }
            }
            else
            {
                for (int idx = 0; idx < highPriority.Length; idx++)
                {
                    // This is a fixed count regardless of pool size, so the remainder computed
                    // below goes negative if these defaults plus the low defaults exceed the pool.
                    highPriority[idx] = NibelungOptionsDefaults.DefaultNumberOfHighPriorityBuffers;
                    totalBuffersUsed += highPriority[idx];
                    Logger.Debug("ReallocateBuffers: high prio conn: {0}, high prio buffs: {1}", idx, highPriority[idx]);
                }

                // This is the pool minus every low and high default already counted. Example: 12
                // buffers with 2 used by low and 2 by high leaves 8.
                int remainingBuffers = numberOfBuffers - totalBuffersUsed;
                for (int idx = 0; idx < highThroughputPriority.Length; idx++)
                {
                    // The remainder is taken once before this loop, so every entry gets an equal
                    // share. Example: 8 left for 2 entries gives 4 each.
                    highThroughputPriority[idx] = (int)Math.Floor(remainingBuffers / ((double)highThroughputPriority.Length));
                    totalBuffersUsed += highThroughputPriority[idx];
                    Logger.Debug("ReallocateBuffers: high prio conn: {0}, high prio buffs: {1}", idx, highThroughputPriority[idx]);
                }
            }

            Logger.Debug("ReallocateBuffers: total buffers used {0}/{1}", totalBuffersUsed, numberOfBuffers);
            // This is the same guard as in ReallocateBuffers; when it throws, all three arrays
            // keep the values already written.
            if (totalBuffersUsed > numberOfBuffers)
            {
                throw new ArgumentOutOfRangeException(nameof(totalBuffersUsed));
            }
        }
    }
}
