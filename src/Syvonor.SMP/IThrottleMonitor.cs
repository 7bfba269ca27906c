/*
 * Gives a wait time for each identifier object and can reset that identifier.
 */
using System;

namespace Syvonor.SMP
{
    internal interface IThrottleMonitor
    {
        TimeSpan ExecutionWaitTime(object id);

        void Reset(object id);
    }
}
