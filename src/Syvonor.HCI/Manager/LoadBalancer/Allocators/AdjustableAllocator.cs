using System;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Domain;

namespace Syvonor.HCI.Manager.LoadBalancer.Allocators
{
    public class AdjustableAllocator : IBufferAllocationStrategy
    {
        private readonly NibelungOptions _options;

        public AdjustableAllocator(NibelungOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Fixed splits by connection count, taken from the configured maximum rather than
        /// numberOfBuffers. With no connections the default branch runs and fills nothing. With
        /// more than two connections, high and low entries use different divisors, so the totals
        /// for several connections can exceed the pool.
        /// </summary>
        public void ReallocateBuffers(int numberOfBuffers, int[] highPriority, int[] lowPriority)
        {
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

            int numOfConnections = highPriority.Length + lowPriority.Length;
            switch (numOfConnections)
            {
                case 2:
                {
                    // Split the buffers on the two available connections equally
                    for (int idx = 0; idx < highPriority.Length; idx++)
                    {
                        // Subtract the buffers allocated for the DLE to make sure when we reallocate there
                        // are always enough new free buffers for the DLE..
                        highPriority[idx] = (_options.MaxNumberOfConnectionDataBuffers - NibelungOptionsDefaults.DefaultNumberOfLowPriorityBuffers) / 2;
                    }
                    for (int idx = 0; idx < lowPriority.Length; idx++)
                    {
                        // Subtract the buffers allocated for the DLE to make sure when we reallocate there
                        // are always enough new free buffers for the DLE..
                        lowPriority[idx] = (_options.MaxNumberOfConnectionDataBuffers - NibelungOptionsDefaults.DefaultNumberOfHighPriorityBuffers) / 2;
                    }

                    break;
                }

                case 1:
                {
                    // Max out allowed buffers as we can..
                    (highPriority.Length > 0 ? highPriority : lowPriority)[0] = _options.MaxNumberOfConnectionDataBuffers;
                    break;
                }

                default:
                {
                    for (int idx = 0; idx < highPriority.Length; idx++)
                    {
                        // Subtract the buffers allocated for the DLE to make sure when we reallocate there
                        // are always enough new free buffers for the DLE..
                        highPriority[idx] = (_options.MaxNumberOfConnectionDataBuffers - 3 * NibelungOptionsDefaults.DefaultNumberOfLowPriorityBuffers) / 2;
                    }

                    for (int idx = 0; idx < lowPriority.Length; idx++)
                    {
                        // Subtract the buffers allocated for the DLE to make sure when we reallocate there
                        // are always enough new free buffers for the DLE..
                        lowPriority[idx] = (_options.MaxNumberOfConnectionDataBuffers - 2 * NibelungOptionsDefaults.DefaultNumberOfHighPriorityBuffers) / 3;
                    }

                    break;
                }
            }
        }

        public void ReallocateBuffersCss(int numberOfBuffers, int[] lowPriority, int[] highPriority, int[] highThroughputPriority)
        {

        }
    }
}
