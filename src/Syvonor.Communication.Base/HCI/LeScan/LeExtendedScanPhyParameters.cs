/*
 * Holds one scanning PHY's scan type, interval and window as immutable values, with a ToString for
 * logs.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.HCI.LeScan
{
    /// <summary>
    /// Scan settings for one scanning PHY; interval and window in 0.625 ms units.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LeExtendedScanPhyParameters
    {
        public LeExtendedScanTypes ScanType { get; }
        /// <summary>
        /// These are raw 0.625 ms unit counts that are not checked here; an interval of 160 means
        /// 100 ms.
        /// </summary>
        public ushort ScanInterval { get; }
        public ushort ScanWindow { get; }

        public LeExtendedScanPhyParameters(LeExtendedScanTypes scanType, ushort scanInterval, ushort scanWindow)
        {
            ScanType = scanType;
            ScanInterval = scanInterval;
            ScanWindow = scanWindow;
        }

        public override string ToString()
        {
            return $"{nameof(ScanType)}: {ScanType}, {nameof(ScanInterval)}: {ScanInterval}, {nameof(ScanWindow)}: {ScanWindow}";
        }
    }
}
