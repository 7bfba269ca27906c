using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using Syvonor.CPD.Helpers;
using Syvonor.Logging;

namespace Syvonor.CPD.Device
{
    /// <summary>
    /// Carries a requested connection update that a handler may replace through SetParametersMu or
    /// reject by setting CancelUpdate.
    /// </summary>
    public class ConnectionUpdateParametersEventArgs : EventArgs
    {
        /// <summary>
        /// Looked up on every access rather than cached in a field.
        /// </summary>
        static ILogger Logger
        {
            get { return LogManager.GetLogger<ConnectionUpdateParametersEventArgs>(); }
        }

        /// <summary>
        ///     Minimum connection interval in 1.25 ms units (7.5 ms - 4 s)
        /// </summary>
        public ushort MinConnectionIntervalMu { get; private set; }

        /// <summary>
        ///     Minimum connection interval in milliseconds (7.5 ms - 4 s)
        /// </summary>
        public double MinConnectionIntervalMs
        {
            get { return ParameterUnitConverter.ConnIntervalUnitsToMs(MinConnectionIntervalMu); }
        }

        /// <summary>
        ///     Maximum connection interval in 1.25 ms units (7.5 ms - 4 s)
        /// </summary>
        public ushort MaxConnectionIntervalMu { get; private set; }

        /// <summary>
        ///     Maximum connection interval in milliseconds (7.5 ms - 4 s)
        /// </summary>
        public double MaxConnectionIntervalMs
        {
            get { return ParameterUnitConverter.ConnIntervalUnitsToMs(MaxConnectionIntervalMu); }
        }

        /// <summary>
        ///     Slave latency (0 - 499) [minimum|maximum]
        /// </summary>
        public ushort Latency { get; private set; }

        /// <summary>
        ///     Supervision timeout for the Link Layer connection in 10 ms units
        /// </summary>
        public ushort SupervisionTimeoutMu { get; private set; }

        /// <summary>
        ///     Supervision timeout for the Link Layer connection in milliseconds (100 ms - 32 s)
        /// </summary>
        public ushort SupervisionTimeoutMs
        {
            get { return ParameterUnitConverter.ConnSupervisionTimeoutUnitsToMs(SupervisionTimeoutMu); }
        }

        /// <summary>
        /// A handler sets this to reject the requested update.
        /// </summary>
        public bool CancelUpdate { get; set; }

        /// <summary>
        ///     Information parameter about the minimum length of connection needed for this LE connection, used only for optimization.
        /// </summary>
        public ushort MinCeLengthMu { get; set; }

        public double MinCeLengthMs { get { return ParameterUnitConverter.CeLengthUnitsToMs(MinCeLengthMu); } }

        /// <summary>
        ///     Information parameter about the maximum length of connection needed for this LE connection, used only for optimization.
        /// </summary>
        public ushort MaxCeLengthMu { get; set; }

        public double MaxCeLengthMs { get { return ParameterUnitConverter.CeLengthUnitsToMs(MaxCeLengthMu); } }

        public ConnectionUpdateParametersEventArgs(
            ushort minConnectionIntervalMu,
            ushort maxConnectionIntervalMu,
            ushort latency,
            ushort supervisionTimeoutMu,
            ushort minCeLengthMu,
            ushort maxCeLengthMu)
        {
            // The properties are assigned before validation, but if validation fails the
            // constructor throws and no instance is produced.
            MinConnectionIntervalMu = minConnectionIntervalMu;
            MaxConnectionIntervalMu = maxConnectionIntervalMu;
            Latency = latency;
            SupervisionTimeoutMu = supervisionTimeoutMu;
            MinCeLengthMu = minCeLengthMu;
            MaxCeLengthMu = maxCeLengthMu;
            try
            {
                ParameterValidators.ValidateConnectionParameters(minConnectionIntervalMu, maxConnectionIntervalMu, latency, supervisionTimeoutMu, minCeLengthMu, maxCeLengthMu);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Logger.Error(ex, "Invalid parameters for Connection Update: {0}", ex.Message);
                // Rethrows while keeping the validator's original stack trace.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// All values are validated before any is stored, so a failed call leaves the previous
        /// parameters untouched.
        /// </summary>
        public void SetParametersMu(
            ushort minConnectionIntervalMu,
            ushort maxConnectionIntervalMu,
            ushort latency,
            ushort supervisionTimeoutMu,
            ushort minCeLengthMu,
            ushort maxCeLengthMu)
        {
            try
            {
                ParameterValidators.ValidateConnectionParameters(minConnectionIntervalMu, maxConnectionIntervalMu, latency, supervisionTimeoutMu, minCeLengthMu, maxCeLengthMu);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Invalid parameters for Connection Update: {0}", ex.Message);
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            MinConnectionIntervalMu = minConnectionIntervalMu;
            MaxConnectionIntervalMu = maxConnectionIntervalMu;
            Latency = latency;
            SupervisionTimeoutMu = supervisionTimeoutMu;
            MinCeLengthMu = minCeLengthMu;
            MaxCeLengthMu = maxCeLengthMu;
        }

        /// <summary>
        /// CE lengths are left out of the text output.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format(
                "MinConnectionIntervalMs: {0} ms, MaxConnectionIntervalMs: {1} ms, Latency: {2}, SupervisionTimeoutMs: {3} ms, CancelUpdate: {4}",
                MinConnectionIntervalMs,
                MaxConnectionIntervalMs,
                Latency,
                SupervisionTimeoutMs,
                CancelUpdate);
        }
    }
}
