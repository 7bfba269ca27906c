using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.CPD.Helpers;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public class ConnectionUpdatedEventArgs : EventArgs
    {
        /// <summary>
        ///     Connection interval in 1.25 ms units
        /// </summary>
        public ushort IntervalMu { get; internal set; }

        /// <summary>
        ///     Connection interval in milliseconds
        /// </summary>
        public double IntervalMs
        {
            // Converted on every read from the stored 1.25 ms units.
            get { return ParameterUnitConverter.ConnIntervalUnitsToMs(IntervalMu); }
        }

        /// <summary>
        ///     Slave latency (0 - 499)
        /// </summary>
        public ushort Latency { get; internal set; }

        /// <summary>
        ///     Supervision timeout for the Link Layer connection in 10 ms units
        /// </summary>
        public ushort SupervisionTimeoutMu { get; internal set; }

        /// <summary>
        ///     Supervision timeout for the Link Layer connection in milliseconds (100 ms - 32 s)
        /// </summary>
        public ushort SupervisionTimeoutMs
        {
            // Converted on every read from the stored 10 ms units.
            get { return ParameterUnitConverter.ConnSupervisionTimeoutUnitsToMs(SupervisionTimeoutMu); }
        }

        /// <summary>
        /// Copies raw unit values unchanged; the millisecond properties convert them on each read.
        /// </summary>
        public ConnectionUpdatedEventArgs(Syvonor.Communication.Base.HCI.ConnectionUpdatedEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }
            IntervalMu = args.Interval;
            Latency = args.Latency;
            SupervisionTimeoutMu = args.SupervisionTimeout;
        }

        public override string ToString()
        {
            return $"Interval: {IntervalMs} ms, Latency: {Latency}, SupervisionTimeout: {SupervisionTimeoutMs} ms";
        }
    }
}
