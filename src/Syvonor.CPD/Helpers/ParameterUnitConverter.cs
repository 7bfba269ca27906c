using System;
using Syvonor.CPD.Device;

namespace Syvonor.CPD.Helpers
{
	/// <summary>
	/// Utility converter for connection parameters
	/// </summary>
	/// <remarks>Sizes are defined in BLE specification as 1.25ms unit or 10ms unit, this converter simplifies use of the API by allowing input expressed in milliseconds.</remarks>
	public static class ParameterUnitConverter
	{
		/// <summary>
		/// Converts Scan Interval expressed in milliseconds into units
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Scan interval expressed in units (1 unit = 0.625ms)</returns>
		public static ushort ScanIntervalMsToUnits(double t)
		{
			// 100 ms gives 160 units. Convert.ToUInt16 rounds to the nearest unit, with ties going
			// to even, and throws OverflowException for negative results or results above 65535.
			return Convert.ToUInt16(t * 1000 / 625);
		}

		/// <summary>
		/// Converts Scan Window expressed in milliseconds into units
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Scan window expressed in units (1 unit = 0.625ms)</returns>
		public static ushort ScanWindowMsToUnits(double t)
		{
			return Convert.ToUInt16(t * 1000 / 625);
		}

		/// <summary>
		/// Converts Connection Interval expressed in milliseconds into units
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Connection interval in units (1 unit = 1.25ms)</returns>
		public static ushort ConnIntervalMsToUnits(double t)
		{
			// 7.5 ms gives 6 units and 4000 ms gives 3200 units. These are the bounds used by
			// ParameterValidators.
			return Convert.ToUInt16(t * 1000 / 1250);
		}

		/// <summary>
		/// Converts connection supervision timeout expressed in milliseconds to units
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Connection supervision timeout in units (1 unit = 10ms)</returns>
		public static ushort ConnSupervisionTimeoutMsToUnits(ushort t)
		{
			// Integer division truncates, so 105 ms gives 10 units. The input is whole
			// milliseconds, unlike the other converters.
			return Convert.ToUInt16(t / 10);
		}

		/// <summary>
		/// Converts CE Length expressed in milliseconds into units
		/// </summary>
		/// <param name="t"></param>
		/// <returns>CE length in units (1 unit = 0.625ms)</returns>
		public static ushort CeLengthMsToUnits(double t)
		{
			return Convert.ToUInt16(t * 1000 / 625);
		}

		/// <summary>
		/// Converts Scan Interval expressed in units to ms
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Scan interval in ms (1 unit = 0.625ms)</returns>
		public static double ScanIntervalUnitsToMs(ushort t)
		{
			// Multiplying by 625 happens in int before dividing as double. 160 units gives 100.0
			// ms.
			return t * 625 / 1000d;
		}

		/// <summary>
		/// Converts Scan Window expressed in units to ms
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Scan window in ms (1 unit = 0.625ms)</returns>
		public static double ScanWindowUnitsToMs(ushort t)
		{
			return t * 625 / 1000d;
		}

		/// <summary>
		/// Converts Connection Interval expressed in units to ms
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Connection interval in ms (1 unit = 1.25ms)</returns>
		public static double ConnIntervalUnitsToMs(ushort t)
		{
			return t * 1250 / 1000d;
		}

		/// <summary>
		/// Converts connection supervision timeout expressed in units to milliseconds
		/// </summary>
		/// <param name="t"></param>
		/// <returns>Connection supervision timeout in ms (1 unit = 10ms)</returns>
		public static ushort ConnSupervisionTimeoutUnitsToMs(ushort t)
		{
			// t * 10 is computed in int. Results above 65535 make Convert.ToUInt16 throw, so
			// inputs above 6553 units fail.
			return Convert.ToUInt16(t * 10);
		}

		/// <summary>
		/// Converts CE Length expressed in units into ms
		/// </summary>
		/// <param name="t"></param>
		/// <returns>CE length in ms (1 unit = 0.625ms)</returns>
		public static double CeLengthUnitsToMs(ushort t)
		{
			return t * 625 / 1000d;
		}
	}
}
