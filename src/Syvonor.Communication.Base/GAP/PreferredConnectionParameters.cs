/*
 * Holds four connection timing values (interval range, latency, supervision timeout), set once in
 * the constructor and read-only afterwards. Its ToString prints all four.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.GAP
{
    [ExcludeFromCodeCoverage]
    public class PreferredConnectionParameters
    {
        public ushort ConnIntervalMin { get; }
        public ushort ConnIntervalMax { get; }
        public ushort ConnLatency { get; }
        public ushort SupervisionTimeout { get; }

        /// <summary>
        /// Values are stored exactly as passed, with no range or ordering check between minimum and
        /// maximum.
        /// </summary>
        public PreferredConnectionParameters(ushort connIntervalMin, ushort connIntervalMax, ushort connLatency, ushort supervisionTimeout)
        {
            ConnIntervalMin = connIntervalMin;
            ConnIntervalMax = connIntervalMax;
            ConnLatency = connLatency;
            SupervisionTimeout = supervisionTimeout;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"ConnIntervalMin: {ConnIntervalMin}, ConnIntervalMax: {ConnIntervalMax}, ConnLatency: {ConnLatency}, SupervisionTimeout: {SupervisionTimeout}";
        }
    }
}
