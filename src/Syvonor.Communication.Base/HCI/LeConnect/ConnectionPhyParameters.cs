/*
 * Holds one fixed set of LE connection timing values: scan interval and window, connection
 * interval range, latency, supervision timeout and connection-event lengths. The properties are
 * get-only, so the values are set once, either from eight explicit arguments or copied from
 * another instance. ToString turns them into text for logging.
 */
namespace Syvonor.Communication.Base.HCI.LeConnect
{
    public class ConnectionPhyParameters
    {
        public double ScanIntervalMs { get; }
        public double ScanWindowMs { get; }
        public double ConnIntervalMinMs { get; }
        public double ConnIntervalMaxMs { get; }
        public ushort ConnLatency { get; }
        public ushort SupervisionTimeoutMs { get; }
        public ushort MinCeLength { get; }
        public ushort MaxCeLength { get; }

        /// <summary>
        /// Stores the arguments as given, with no range checks, so callers must keep values
        /// consistent, for example a scan window no larger than the scan interval and a minimum
        /// interval no larger than the maximum.
        /// </summary>
        public ConnectionPhyParameters(double scanIntervalMs, double scanWindowMs, double connIntervalMinMs, double connIntervalMaxMs, 
            ushort connLatency, ushort supervisionTimeoutMs, ushort minCeLength, ushort maxCeLength)
        {
            ScanIntervalMs = scanIntervalMs;
            ScanWindowMs = scanWindowMs;
            ConnIntervalMinMs = connIntervalMinMs;
            ConnIntervalMaxMs = connIntervalMaxMs;
            ConnLatency = connLatency;
            SupervisionTimeoutMs = supervisionTimeoutMs;
            MinCeLength = minCeLength;
            MaxCeLength = maxCeLength;
        }

        /// <summary>
        /// Copies all eight values one by one. A null argument throws a NullReferenceException on
        /// the first read, and since the properties can't change afterwards, the two instances hold
        /// the same values for good.
        /// </summary>
        public ConnectionPhyParameters(ConnectionPhyParameters phyParams)
        {
            ScanIntervalMs = phyParams.ScanIntervalMs;
            ScanWindowMs = phyParams.ScanWindowMs;
            ConnIntervalMinMs = phyParams.ConnIntervalMinMs;
            ConnIntervalMaxMs = phyParams.ConnIntervalMaxMs;
            ConnLatency = phyParams.ConnLatency;
            SupervisionTimeoutMs = phyParams.SupervisionTimeoutMs;
            MinCeLength = phyParams.MinCeLength;
            MaxCeLength = phyParams.MaxCeLength;
        }

        /// <summary>
        /// Builds multi-line text of name and value pairs separated by commas, most of them ending
        /// in a newline.
        /// </summary>
        public override string ToString()
        {
            return "ConnectionPhyParameters:\n" +
                $"ScanIntervalMs: {ScanIntervalMs},\n" +
                $"ScanWindowMs: {ScanWindowMs},\n" +
                $"ConnIntervalMinMs: {ConnIntervalMinMs},\n" +
                $"ConnIntervalMaxMs: {ConnIntervalMaxMs},\n" +
                $"ConnLatency: {ConnLatency},\n" +
                $"SupervisionTimeoutMs: {SupervisionTimeoutMs}, " +
                $"MinCeLength: {MinCeLength},\n" +
                $"MaxCeLength: {MaxCeLength},\n";
        }
    }
}
