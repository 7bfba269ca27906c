/*
 * Formats a TimeKeeper's results as aligned text lines, either into a string or onto the console
 * with the one slowest counted entry drawn in yellow. Both paths copy the records into a list
 * once, stream one line per record from IterateForDisplay, then append GetOutputFooter. The footer
 * reads the total, the format string and the widest line width, which IterateForDisplay stores in
 * fields only as it is enumerated. So the footer must be enumerated only after the record lines
 * have been fully consumed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Syvonor.Core
{
    [ExcludeFromCodeCoverage]
    public class TimeKeeperVisualizer
    {
        private const string TimeFormatString1 = "s's 'fff'ms'";
        private const string TimeFormatString2 = "m'm 's's 'fff'ms'";
        private readonly TimeKeeper _timeKeeper;
        /// <summary>
        /// Written as a side effect of IterateForDisplay and read by GetOutputFooter; they hold
        /// values from the latest enumeration only.
        /// </summary>
        private int _iterateMaxLineLength;
        private string _iterateFormatStr;
        private TimeSpan _iterateTotalTime;

        public string Prefix { get; set; }

        public TimeKeeperVisualizer(TimeKeeper timeKeeper)
        {
            _timeKeeper = timeKeeper ?? throw new ArgumentNullException(nameof(timeKeeper));
            Prefix = "  ";
        }

        /// <summary>
        /// Display timings on the console.
        /// </summary>
        public void Show(string title)
        {
            title = string.IsNullOrEmpty(title) ? "timings" : title;
            System.Console.WriteLine("{0}:\n{1}", title, this);
        }

        /// <summary>
        /// Display timings on the console with the largest outlier highlighted.
        /// </summary>
        public void ShowMarked(string title)
        {
            title = string.IsNullOrEmpty(title) ? "timings" : title;
            System.Console.WriteLine("{0}:", title);
            var buf = _timeKeeper.IterateResults().ToList();
            // This is an index into buf, or -1 when nothing is highlighted. It lines up with count
            // because IterateForDisplay yields exactly one line per record in list order,
            // including records left out of the total.
            var worstAtIndex = FindWorst(buf);

            var count = 0;
            var saveColor = System.Console.ForegroundColor;
            foreach (var s in IterateForDisplay(buf))
            {
                if (count == worstAtIndex)
                {
                    System.Console.ForegroundColor = ConsoleColor.Yellow;
                }

                System.Console.WriteLine(s);

                if (count == worstAtIndex)
                {
                    // The colour is restored right after the highlighted line, so every other line
                    // keeps the console's current colour.
                    System.Console.ForegroundColor = saveColor;
                }

                count++;
            }

            foreach (var s in GetOutputFooter())
            {
                System.Console.WriteLine(s);
            }
        }

        /// <summary>
        /// Get the timings as a multiline formatted string.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            var buf = _timeKeeper.IterateResults().ToList();
            foreach (var s in IterateForDisplay(buf))
            {
                sb.AppendLine(s);
            }

            foreach (var s in GetOutputFooter())
            {
                sb.AppendLine(s);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Iterate timings formatted and aligned.
        /// Side effect: sets:
        ///    _iterateTotalTime
        ///    _iterateFormatStr
        ///    _iterateMaxLineLength
        /// </summary>
        private IEnumerable<string> IterateForDisplay(IReadOnlyList<TimeKeeper.TimeRecord> records)
        {
            var maxNameLen = records.Max(r => r.Name.Length);
            // Only records flagged IncludeInTotal add to TOTAL, and running ones still add their
            // Elapsed even though their line shows no time.
            _iterateTotalTime = records.Where(tr => tr.IncludeInTotal).Aggregate(TimeSpan.Zero, (current, tr) => current + tr.Elapsed);
            // The name column is left-aligned to the longest name: names "load" and "parse" give "
            // {0,-5} : {1}", and the TOTAL line reuses this format.
            _iterateFormatStr = Prefix + "{0,-" + maxNameLen + "} : {1}";
            _iterateMaxLineLength = 0;

            foreach (var record in records)
            {
                var timeStr = record.IsRunning ? "Still running!" : record.Elapsed.ToString(GetFormatStringForTimeSpan(record.Elapsed));
                var str = string.Format(_iterateFormatStr, record.Name, timeStr);
                _iterateMaxLineLength = Math.Max(_iterateMaxLineLength, str.Length);
                yield return str;
            }
        }

        private static int FindWorst(IReadOnlyList<TimeKeeper.TimeRecord> records)
        {
            // A highlight needs at least two counted records and a unique maximum. Counted times
            // 2s, 5s, 5s tie and return -1, while 2s, 5s, 3s return the index of 5s in the full
            // list.
            if (records.Count(r => r.IncludeInTotal) < 2) return -1;
            var worstAtIndex = records.Select((r, i) => new { index = i, value = r }).Where(x => x.value.IncludeInTotal).OrderByDescending(i => i.value.Elapsed).First().index;
            TimeSpan worstElasped = records[worstAtIndex].Elapsed;
            if (records.Count(r => r.IncludeInTotal && r.Elapsed == worstElasped) > 1) return -1;
            return worstAtIndex;
        }

        private IEnumerable<string> GetOutputFooter()
        {
            // The dashes are as wide as the longest record line seen during the last enumeration.
            yield return string.Format(new string('-', _iterateMaxLineLength));
            yield return string.Format(_iterateFormatStr, "TOTAL", _iterateTotalTime.ToString(GetFormatStringForTimeSpan(_iterateTotalTime)));
            // Since callers add their own line break, this leaves a blank line after the block.
            yield return Environment.NewLine;
        }

        private static string GetFormatStringForTimeSpan(TimeSpan ts)
        {
            return ts.TotalMinutes > 0 ? TimeFormatString2 : TimeFormatString1;
        }
    }
}
