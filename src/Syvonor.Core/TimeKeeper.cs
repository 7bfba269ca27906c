using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Syvonor.Core
{
    /// <summary>
    /// Collects named timings: each Add starts a record that stops when the returned object is
    /// disposed. TimeKeeperVisualizer formats them.
    /// </summary>
    public class TimeKeeper
    {
        private readonly List<TimeRecord> _records = new List<TimeRecord>();

        /// <summary>
        /// Starts timing name. includeInTotal says whether the record counts toward the total.
        /// </summary>
        public TimeRecord Add(string name, bool includeInTotal)
        {
            var record = new TimeRecord(name, includeInTotal);
            lock (_records)
            {
                _records.Add(record);
            }

            return record;
        }

        /// <summary>
        /// The records in the order they were added.
        /// </summary>
        public IEnumerable<TimeRecord> IterateResults()
        {
            lock (_records)
            {
                return _records.ToList();
            }
        }

        public override string ToString()
        {
            return IterateResults().Any() ? new TimeKeeperVisualizer(this).ToString() : string.Empty;
        }

        public class TimeRecord : IDisposable
        {
            private readonly Stopwatch _stopwatch;

            internal TimeRecord(string name, bool includeInTotal)
            {
                Name = name ?? throw new ArgumentNullException(nameof(name));
                IncludeInTotal = includeInTotal;
                _stopwatch = Stopwatch.StartNew();
            }

            public string Name { get; }

            public bool IncludeInTotal { get; }

            public bool IsRunning => _stopwatch.IsRunning;

            public TimeSpan Elapsed => _stopwatch.Elapsed;

            /// <summary>
            /// Stops the timing.
            /// </summary>
            public void Dispose()
            {
                _stopwatch.Stop();
            }
        }
    }
}
