using System;
using Syvonor.GAP;

namespace Syvonor.CPD
{
    /// <summary>
    /// Scan parameters used when starting a scan.
    /// </summary>
    public class StartScanParameters
    {
        /// <summary>
        /// Inclusive limits for both window and interval: 4 × 0.625 = 2.5 ms and 65535 × 0.625 =
        /// 40959.375 ms.
        /// </summary>
        public const double ScanMinMs = 2.5;
        public const double ScanMaxMs = 40959.375;

        /// <summary>
        /// Don't continue scanning once this peripheral appears. Default value: false
        /// </summary>
        public bool Once { get; set; }

        /// <summary>
        /// Use active scanning. Default value: true.
        /// </summary>
        public bool Active { get; set; } = true;

        /// <summary>
        /// Timeout defining when to stop scanning. The default value is <see cref="CpdConsts.WaitIndefinitely"/>.
        /// </summary>
        public TimeSpan Timeout { get; set; } = CpdConsts.WaitIndefinitely;

        /// <summary>
        /// Specific timing parameters for the scanner. If not provided default values will be used.
        /// </summary>
        public ScanTiming ScanTiming
        {
            get => _scanTiming;
            set
            {
                // Assigning a value equal to the current one skips validation. Null is accepted,
                // because validation returns early for null.
                if (_scanTiming?.Equals(value) ?? false) return;

                // Validation runs before assignment, so an invalid value leaves the previous
                // timing in place.
                ValidateScanParameters(value);
                _scanTiming = value;
            }
        }

        /// <summary>
        /// Gets the scan window in milliseconds.
        /// </summary>
        public double ScanWindowMs  => 
            CalculateTimingValue(this.ScanTiming?.ScanWindowMs, CpdConsts.Scan.ScanWindowMs, CpdConsts.Scan.ScanFastWindowMs);

        /// <summary>
        /// The scan interval in milliseconds.
        /// </summary>
        public double ScanIntervalMs => 
            CalculateTimingValue(this.ScanTiming?.ScanIntervalMs, CpdConsts.Scan.ScanIntervalMs, CpdConsts.Scan.ScanFastIntervalMs);

        private ScanTiming _scanTiming;

        public StartScanParameters()
        {
        }

        public StartScanParameters(bool once, bool active, TimeSpan timeout, ScanTiming scanTiming)
        {
            Once = once;
            Active = active;
            Timeout = timeout;
            // Assignment goes through the property setter, so the constructor validates scanTiming
            // too.
            ScanTiming = scanTiming;
        }

        public StartScanParameters(bool once, bool active, TimeSpan timeout)
        : this(once, active, timeout, null)
        {
        }

        public void ValidateScanParameters(ScanTiming scanTiming)
        {
            if (scanTiming == null)
            {
                return;
            }

            // All bounds are inclusive. A window longer than the interval is rejected: for
            // example, interval 10 with window 20 throws.
            if (scanTiming.ScanIntervalMs < ScanMinMs || scanTiming.ScanIntervalMs > ScanMaxMs)
            {
                throw new ArgumentOutOfRangeException(nameof(ScanIntervalMs), scanTiming.ScanIntervalMs,
                    $"{nameof(ScanIntervalMs)}: Valid range is {ScanMinMs} - {ScanMaxMs}");
            }
            if (scanTiming.ScanWindowMs < ScanMinMs || scanTiming.ScanWindowMs > ScanMaxMs)
            {
                throw new ArgumentOutOfRangeException(nameof(ScanWindowMs), scanTiming.ScanWindowMs,
                    $"{nameof(ScanWindowMs)}: Valid range is {ScanMinMs} - {ScanMaxMs}");
            }
            if (scanTiming.ScanWindowMs > scanTiming.ScanIntervalMs)
            {
                throw new ArgumentOutOfRangeException(nameof(ScanWindowMs), scanTiming.ScanWindowMs,
                    $"{nameof(ScanWindowMs)} cannot be greater than {nameof(ScanIntervalMs)}");
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj is StartScanParameters other)
            {
                return Equals(other);
            }

            return false;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // The hash combines the same four fields that Equals compares. unchecked lets the
                // multiply by 397 wrap on overflow.
                var hashCode = (_scanTiming != null ? _scanTiming.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Once ? 1 : 0);
                hashCode = (hashCode * 397) ^ (Active ? 1 : 0);
                hashCode = (hashCode * 397) ^ Timeout.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// An explicit ScanTiming value wins. Otherwise Active chooses the normal constant, and
        /// passive scanning chooses the fast one.
        /// </summary>
        private double CalculateTimingValue(double? explicitValue, double active, double inactive)
        {
            if (explicitValue != null)
                return explicitValue.Value;

            return Active ? active : inactive;
        }

        private bool Equals(StartScanParameters other)
        {
            // object.Equals keeps the ScanTiming comparison null-safe and uses ScanTiming's own
            // Equals.
            return Equals(_scanTiming, other._scanTiming) && Once == other.Once && Active == other.Active &&
                   Timeout.Equals(other.Timeout);
        }

        public override string ToString()
        {
            var timeout = (Timeout == GapConsts.WaitIndefinitely) ? "Indefinitely" : Timeout + "ms";

            return $"StartScanParameters: [{nameof(Once)}: {Once}, {nameof(Active)}: {Active}, {nameof(Timeout)}: {timeout}, {nameof(ScanTiming)}: {ScanTiming}, {nameof(ScanWindowMs)}: {ScanWindowMs}, {nameof(ScanIntervalMs)}: {ScanIntervalMs}]";
        }
    }
}
