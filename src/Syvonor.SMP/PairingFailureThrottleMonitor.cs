using System;
using System.Collections.Generic;

namespace Syvonor.SMP
{
    /// <summary>
    /// This throttle monitor uses a wait period to determine how long to wait 
    /// before allowing an operation to continue. If an operation is 
    /// attempted before the wait period expires then the operation is 
    /// prevented from taking place. Each allowed attempt doubles the wait period.
    /// </summary>
    public class PairingFailureThrottleMonitor : IThrottleMonitor
    {
        /// <summary>
        /// Max wait time of 5 mins
        /// </summary>
        public const int MaxWaitPeriodMs = 5 * 60 * 1000;

        /// <summary>
        /// The initial wait period has been set to 10ms
        /// </summary>
        private const int InitialWaitPeriodMs = 10;

        /// <summary>
        /// The wait period is doubled with each allowed operation attempt
        /// </summary>
        private const int WaitPeriodModifier = 2;
        private readonly IDateTimeProvider _time;

        /// <summary>
        /// Holds a map of objects and wait periods that need to be monitored
        /// </summary>
        private readonly Dictionary<object, MonitorDetails> monitorDictionary = new Dictionary<object, MonitorDetails>();

        /// <summary>
        /// Creates a monitor that uses the system clock
        /// </summary>
        public PairingFailureThrottleMonitor()
        {
            _time = new DateTimeProvider();
        }

        /// <summary>
        /// Creates a monitor that uses the specified time provider
        /// </summary>
        /// <param name="t"></param>
        public PairingFailureThrottleMonitor(IDateTimeProvider t)
        {
            _time = t ?? throw new ArgumentNullException(nameof(t));
        }

        /// <summary>
        /// Returns the amount of time an identifier must wait before a specific action can take place
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TimeSpan ExecutionWaitTime(object id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            // The first query for an id creates an entry that has already expired, so the first
            // attempt is always allowed, at zero cost.
            if (!monitorDictionary.ContainsKey(id))
            {
                monitorDictionary.Add(id, new MonitorDetails(){ WaitPeriodMs = InitialWaitPeriodMs, Expiry = _time.Now()});
            }
            var n = _time.Now();

            // A rejected attempt does not extend the wait or change the period.
            if (monitorDictionary[id].Expiry > n)
            {
                // Must wait the expiry - now time.
                return monitorDictionary[id].Expiry - n;
            }

            // Wait for expiry time has elapsed. Allow to connect.
            // For the next gatt connect fail, increase the time accordingly.
            monitorDictionary[id].WaitPeriodMs = Math.Min(monitorDictionary[id].WaitPeriodMs * 2, MaxWaitPeriodMs);
            // Now is read again rather than reusing n, so an injected clock sees two reads per
            // allowed call.
            monitorDictionary[id].Expiry = _time.Now() + TimeSpan.FromMilliseconds(monitorDictionary[id].WaitPeriodMs);
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Resets the object with the specified identifier to a wait period of 0ms (i.e, OK to attempt now)
        /// </summary>
        /// <param name="id"></param>
        public void Reset(object id)
        {
            // Unknown ids are ignored. A null id throws from the dictionary.
            if (monitorDictionary.ContainsKey(id))
            {
                monitorDictionary[id].Expiry = _time.Now();
                monitorDictionary[id].WaitPeriodMs = InitialWaitPeriodMs;
            }
        }

        /// <summary>
        /// Stores details of a wait period for a specified object
        /// </summary>
        private class MonitorDetails
        {
            public int WaitPeriodMs { get; set; }

            public DateTime Expiry { get; set; }
        }
    }
}
