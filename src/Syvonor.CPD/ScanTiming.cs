using System;

namespace Syvonor.CPD
{
    /// <summary>
    /// Scan interval and window in milliseconds, given to <see cref="StartScanParameters"/>;
    /// StartScanParameters checks the ranges. Two timings are equal when both values are.
    /// </summary>
    public class ScanTiming
    {
        public double ScanIntervalMs { get; }

        public double ScanWindowMs { get; }

        public ScanTiming(double scanIntervalMs, double scanWindowMs)
        {
            ScanIntervalMs = scanIntervalMs;
            ScanWindowMs = scanWindowMs;
        }

        public override bool Equals(object obj)
        {
            return obj is ScanTiming other && ScanIntervalMs.Equals(other.ScanIntervalMs) && ScanWindowMs.Equals(other.ScanWindowMs);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (ScanIntervalMs.GetHashCode() * 397) ^ ScanWindowMs.GetHashCode();
            }
        }

        public override string ToString()
        {
            return $"ScanTiming: [{nameof(ScanIntervalMs)}: {ScanIntervalMs}, {nameof(ScanWindowMs)}: {ScanWindowMs}]";
        }
    }
}
