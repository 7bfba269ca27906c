/*
 * Fills the caller's per-connection arrays with buffer counts taken from the options. Every
 * high-priority slot gets NumberOfHighPriorityBuffers and every low-priority slot gets
 * NumberOfLowPriorityBuffers. Options are read at each call rather than copied at construction.
 */
using System;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager.LoadBalancer.Allocators
{
    public class DefaultAllocator : IBufferAllocationStrategy
    {
        private readonly NibelungOptions _options;

        private static ILogger Logger => LogManager.GetLogger<DefaultAllocator>();

        public DefaultAllocator(NibelungOptions options)
        {
            _options = options;
            Logger.Debug("Load Balancer (DefaultAllocator): Instantiating {0} with {1} buffers for high-priority and {2} for low-priority- connections", GetType().Name, _options.NumberOfHighPriorityBuffers, _options.NumberOfLowPriorityBuffers);
        }

        public void ReallocateBuffers(int numberOfBuffers, int[] highPriority, int[] lowPriority)
        {
            // The upper bound comes from the options' MaxNumberOfConnectionDataBuffers. The counts
            // written below are not checked against it here; DataLoadBalancer.DoReallocation
            // rejects totals above the maximum plus one.
            if (numberOfBuffers < 1 || numberOfBuffers > _options.MaxNumberOfConnectionDataBuffers)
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

            for (int idx = 0; idx < highPriority.Length; idx++)
            {
                highPriority[idx] = _options.NumberOfHighPriorityBuffers;
            }

            for(int idx = 0; idx < lowPriority.Length; idx++)
            {
                lowPriority[idx] = _options.NumberOfLowPriorityBuffers;
            }
        }

        public void ReallocateBuffersCss(int numberOfBuffers, int[] lowPriority, int[] highPriority, int[] highThroughputPriority)
        {

        }
    }
}
