using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public class ConnectionParameters
    {
        /// <summary>
        ///     Connection interval in milliseconds (7.5 ms - 4 s) [minimum|maximum]
        /// </summary>
        public double Interval { get; internal set; }

        /// <summary>
        ///     Slave latency (0 - 499) [minimum|maximum]
        /// </summary>
        public ushort Latency { get; internal set; }

        /// <summary>
        ///     Supervision timeout for the Link Layer connection in milliseconds (100 ms - 32 s)
        /// </summary>
        public ushort SupervisionTimeout { get; internal set; }

        /// <summary>
        ///     Information parameter about the minimum length of connection needed for this LE connection, used only for optimization.
        /// </summary>
        public double MinCeLength { get; internal set; }

        /// <summary>
        ///     Information parameter about the maximum length of connection needed for this LE connection, used only for optimization.
        /// </summary>
        public double MaxCeLength { get; internal set; }

        /// <summary>
        /// Converts from the link layer's raw units to milliseconds, so every value here is already
        /// scaled.
        /// </summary>
        internal ConnectionParameters(Syvonor.Communication.Base.ConnectionParameters nibelungParms)
        {
            if (nibelungParms == null)
            {
                throw new ArgumentNullException(nameof(nibelungParms));
            }

            // units are different

            Interval = nibelungParms.ConnectionInterval * 1.25;
            Latency = nibelungParms.ConnectionLatency;
            // Timeout is in 10 ms units, e.g. 300 becomes 3000 ms; the cast wraps for raw values
            // above 6553.
            SupervisionTimeout = (ushort)(nibelungParms.SupervisionTimeout * 10);

            // CE length comes in 0.625 ms units, e.g. 16 units gives 10 ms.
            MinCeLength = nibelungParms.MinCeLength * 0.625;
            MaxCeLength = nibelungParms.MaxCeLength * 0.625;
        }

        /// <summary>
        /// Takes raw units, not milliseconds, and applies the same scaling as the internal
        /// constructor: interval 6 becomes 7.5 ms.
        /// </summary>
        public ConnectionParameters(ushort interval, ushort latency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength)
        {
            this.Interval = interval * 1.25;
            this.Latency = latency;
            this.SupervisionTimeout = (ushort)(supervisionTimeout * 10);
            this.MinCeLength = minCeLength * 0.625;
            this.MaxCeLength = maxCeLength * 0.625;
        }

        public override string ToString() =>
            $"Interval: {Interval} ms, Latency: {Latency}, SupervisionTimeout: {SupervisionTimeout} ms, MinCeLength: {MinCeLength}, MaxCeLength: {MaxCeLength}";
    }
}
