/*
 * Gives every connection in a priority class the same fixed buffer count, chosen once when the
 * allocator is built. The constructor checks the high- and low-priority counts against the buffer
 * maximum and logs them. ReallocateBuffers then checks its arguments and writes those counts into
 * each slot of the caller's arrays, which the caller reads back as the per-connection allocations.
 * The number of connections does not change the value each one gets.
 */
using System;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager.LoadBalancer.Allocators
{
    public class ConfigurableAllocator : IBufferAllocationStrategy
    {
        private readonly int _highPriorityBuffers;
        private readonly int _lowPriorityBuffers;
        private readonly int _maxDataBuffers;

        private static ILogger Logger => LogManager.GetLogger<ConfigurableAllocator>();

        public ConfigurableAllocator(int maxDataBuffers, int highPriorityBuffers, int lowPriorityBuffers)
        {
            _maxDataBuffers = maxDataBuffers;

            // Each count may be at most one above maxDataBuffers. With 10, a count of 11 passes
            // and 12 throws.
            if (highPriorityBuffers < 0 || highPriorityBuffers > maxDataBuffers + 1)
            {
                throw new ArgumentOutOfRangeException(nameof(highPriorityBuffers));
            }

            if (lowPriorityBuffers < 0 || lowPriorityBuffers > (maxDataBuffers + 1))
            {
                throw new ArgumentOutOfRangeException(nameof(lowPriorityBuffers));
            }

            // The two counts together share the same cap. With maxDataBuffers 10, 6 high plus 5
            // low (11) passes, but 6 plus 6 throws, reported under the high-priority name.
            if ((highPriorityBuffers + lowPriorityBuffers) > (maxDataBuffers + 1))
            {
                throw new ArgumentOutOfRangeException(nameof(highPriorityBuffers));
            }

            Logger.Debug("Load Balancer (ConfigurableAllocator): Instantiating {0} with {1} buffers for high-priority and {2} for low-priority- connections", GetType().Name, highPriorityBuffers, lowPriorityBuffers);

            _highPriorityBuffers = highPriorityBuffers;
            _lowPriorityBuffers = lowPriorityBuffers;
        }

        /// <summary>
        /// numberOfBuffers is only range-checked against the maximum given to the constructor. The
        /// fixed counts are written whatever its value.
        /// </summary>
        public void ReallocateBuffers(int numberOfBuffers, int[] highPriority, int[] lowPriority)
        {
            if (numberOfBuffers < 1 || numberOfBuffers > _maxDataBuffers)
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

            // Every slot gets the same value, so with two high-priority connections and a count of
            // 4, both entries may hold 4 buffers in flight.
            for (int idx = 0; idx < highPriority.Length; idx++)
            {
                highPriority[idx] = _highPriorityBuffers;
            }

            for (int idx = 0; idx < lowPriority.Length; idx++)
            {
                lowPriority[idx] = _lowPriorityBuffers;
            }
        }

        public void ReallocateBuffersCss(int numberOfBuffers, int[] lowPriority, int[] highPriority, int[] highThroughputPriority)
        {

        }
    }
}
