using System;
using System.Globalization;

namespace Syvonor.CPD.Helpers
{
	/// <summary>
	/// Helper - Parameter validator for Bluetooth LE connection
	/// </summary>
	public static class ParameterValidators
	{
		/// <summary>
		/// Interval bounds are in 1.25 ms units: 6 is 7.5 ms and 3200 is 4 s.
		/// </summary>
		private const ushort IntervalMax = 3200;
		private const ushort IntervalMin = 6;
		private const ushort LatencyMin = 0;
		private const ushort LatencyMax = 499;
		/// <summary>
		/// Supervision timeout bounds are in 10 ms units: 10 is 100 ms and 3200 is 32 s.
		/// </summary>
		private const ushort SupervisionTimeoutMin = 10;
		private const ushort SupervisionTimeoutMax = 3200;

		/// <summary>
		/// Validates the specified connection parameters
		/// </summary>
		/// <param name="minConnectionInterval">Minimum connection interval in units (1.25ms), <see cref="ParameterUnitConverter"/> for conversion from regular ms</param>
		/// <param name="maxConnectionInterval">Maximum connection interval in units (1.25ms), <see cref="ParameterUnitConverter"/> for conversion from regular ms</param>
		/// <param name="latency">Connection latency allowed in device (is based on connection interval)</param>
		/// <param name="supervisionTimeout">Supervision Timeout in units (10ms), <see cref="ParameterUnitConverter"/> for conversion from regular ms</param>
		/// <param name="minCeLength">The minimum length in slots (0.625ms) for connecting this device. <see cref="ParameterUnitConverter"/> for conversion from regular ms</param>
		/// <param name="maxCeLength">The maximum length in slots (0.625ms) for connecting this device. <see cref="ParameterUnitConverter"/> for conversion from regular ms</param>
		/// <exception cref="System.ArgumentOutOfRangeException">Thrown if arguments are outside valid range</exception>
		public static void ValidateConnectionParameters(ushort minConnectionInterval, ushort maxConnectionInterval, ushort latency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength)
		{
			// Check for each parameter (6.mu - 3200.mu)
			if (minConnectionInterval < IntervalMin)
			{
				throw new ArgumentOutOfRangeException(nameof(minConnectionInterval), string.Format(CultureInfo.CurrentCulture, "minConnectionInterval must be {0} mu or more (is {1} mu)", IntervalMin, minConnectionInterval));
			}

			if (maxConnectionInterval > IntervalMax)
			{
				throw new ArgumentOutOfRangeException(nameof(maxConnectionInterval), string.Format(CultureInfo.CurrentCulture, "maxConnectionInterval must be {0} mu or less (is {1} mu)", IntervalMax, maxConnectionInterval));
			}

			// Equal minimum and maximum intervals are accepted.
			if (minConnectionInterval > maxConnectionInterval)
			{
				throw new ArgumentOutOfRangeException(nameof(minConnectionInterval), string.Format(CultureInfo.CurrentCulture, "minConnectionInterval ({0} mu) must be less than or equal to maxConnectionInterval ({1} mu)", minConnectionInterval, maxConnectionInterval));
			}

			// Check for each parameter (0 - 499)
			if (latency < LatencyMin)
			{
				throw new ArgumentOutOfRangeException(nameof(latency), string.Format(CultureInfo.CurrentCulture, "Latency must be {0} or more (is {1})", LatencyMin, latency));
			}

			if (latency > LatencyMax)
			{
				throw new ArgumentOutOfRangeException(nameof(latency), string.Format(CultureInfo.CurrentCulture, "Latency must be {0} or less (is {1})", LatencyMax, latency));
			}

			// Check for each parameter (10 - 3200)
			if (supervisionTimeout < SupervisionTimeoutMin)
			{
				throw new ArgumentOutOfRangeException(nameof(supervisionTimeout), string.Format(CultureInfo.CurrentCulture, "Supervision-timeout must be {0} ms or more (is {1} ms)", SupervisionTimeoutMin, supervisionTimeout));
			}

			if (supervisionTimeout > SupervisionTimeoutMax)
			{
				throw new ArgumentOutOfRangeException(nameof(supervisionTimeout), string.Format(CultureInfo.CurrentCulture, "Supervision-timeout must be {0} ms or less (is {1} ms)", SupervisionTimeoutMax, supervisionTimeout));
			}

			// No doc telling us otherwise, so follow BT-spec and SDK comment:
			// "The Supervision Timeout is defined as the maximum time between two successfully received data packet PDUs before considering the connection lost."
			// "(1 + latency) * interval * 2 < supervisionTimeout"
			double minSupTimeout = (1 + latency) * ParameterUnitConverter.ConnIntervalUnitsToMs(maxConnectionInterval) * 2; // x2 = simplification of BT range for samples to be within one second window
			ushort chosenSupTimeout = ParameterUnitConverter.ConnSupervisionTimeoutUnitsToMs(supervisionTimeout);
			// The check is strict: in the example above, a timeout of 50 units (500 ms) is
			// rejected and 51 units is accepted.
			if (chosenSupTimeout <= minSupTimeout)
			{
				throw new ArgumentOutOfRangeException(nameof(supervisionTimeout), string.Format(CultureInfo.CurrentCulture, "Supervision-timeout must be larger than {0}ms with current parameters (is {1}ms)", minSupTimeout + 1, chosenSupTimeout));
			}

			if (minCeLength > maxCeLength)
			{
				throw new ArgumentOutOfRangeException(nameof(minCeLength), $" shall be less than or equal to MaxCeLength");
			}
		}

		public static bool ValidateConnectionTimeout(TimeSpan value)
		{
			// Both ends are inclusive.
			return value >= CpdInternalConsts.Connect.ConnectionTimeoutMin && value <= CpdInternalConsts.Connect.ConnectionTimeoutMax;
		}
	}
}
