/*
 * Holds one PHY's initiating scan and connection settings as immutable raw controller values, with
 * a copy constructor to clone a set and a ToString that fits the whole set on one log line.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.HCI.LeConnect
{
    /// <summary>
    /// Scan and connection settings for one initiating PHY, in controller units: scan interval and
    /// window in 0.625 ms, connection interval in 1.25 ms, supervision timeout in 10 ms, CE length
    /// in 0.625 ms.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LeExtendedConnectionPhyParameters
    {
        /// <summary>
        /// These are raw 16-bit unit counts, and nothing here checks their range; a ScanInterval of
        /// 16 means 16 × 0.625 ms = 10 ms.
        /// </summary>
        public ushort ScanInterval { get; }
        public ushort ScanWindow { get; }
        public ushort ConnIntervalMin { get; }
        /// <summary>
        /// The connection interval uses the larger 1.25 ms unit, so a ConnIntervalMin of 6 means 6
        /// × 1.25 ms = 7.5 ms.
        /// </summary>
        public ushort ConnIntervalMax { get; }
        public ushort ConnLatency { get; }
        public ushort SupervisionTimeout { get; }
        public ushort MinCeLength { get; }
        public ushort MaxCeLength { get; }

        public LeExtendedConnectionPhyParameters(ushort scanInterval, ushort scanWindow, ushort connIntervalMin, ushort connIntervalMax,
            ushort connLatency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength)
        {
            ScanInterval = scanInterval;
            ScanWindow = scanWindow;
            ConnIntervalMin = connIntervalMin;
            ConnIntervalMax = connIntervalMax;
            ConnLatency = connLatency;
            SupervisionTimeout = supervisionTimeout;
            MinCeLength = minCeLength;
            MaxCeLength = maxCeLength;
        }

        /// <summary>
        /// Copies every field of other into a new instance; a null other throws
        /// NullReferenceException as soon as its first property is read.
        /// </summary>
        public LeExtendedConnectionPhyParameters(LeExtendedConnectionPhyParameters other)
            : this(other.ScanInterval, other.ScanWindow, other.ConnIntervalMin, other.ConnIntervalMax,
                   other.ConnLatency, other.SupervisionTimeout, other.MinCeLength, other.MaxCeLength)
        {
        }

        public override string ToString()
        {
            // Writes each field as name: value, e.g. "ScanInterval: 96, ScanWindow: 48, ...", so
            // one set fits a single log entry.
            return $"{nameof(ScanInterval)}: {ScanInterval}, {nameof(ScanWindow)}: {ScanWindow}, {nameof(ConnIntervalMin)}: {ConnIntervalMin}, {nameof(ConnIntervalMax)}: {ConnIntervalMax}, " +
                   $"{nameof(ConnLatency)}: {ConnLatency}, {nameof(SupervisionTimeout)}: {SupervisionTimeout}, {nameof(MinCeLength)}: {MinCeLength}, {nameof(MaxCeLength)}: {MaxCeLength}";
        }
    }
}
