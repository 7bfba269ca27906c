/*
 * Holds a connection interval range as two 16-bit values. It is either decoded from exactly four
 * raw bytes or built from validated limits and packed back into raw bytes. Decoding checks only
 * the length, while the limits constructor enforces range and order.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;

#endregion

namespace Syvonor.Domain.DataTypes
{
	public class SlaveConnectionIntervalRangeDataType : BaseDataType
	{
		/// <summary>
		/// Values are in 1.25 ms units, as ToString shows: 6 is 7.5 ms, 3200 is 4000 ms, and 65535
		/// means not specified.
		/// </summary>
		public const ushort IntervalMinValue = 6;
		public const ushort IntervalMaxValue = 3200;
		public const ushort IntervalNotSpecifiedValue = 65535;

		public SlaveConnectionIntervalRangeDataType(byte[] rawData)
			: base(DataFieldType.SlaveConnectionInterval, rawData)
		{
			// Any length but 4 throws, so Min and Max are always read from two full byte pairs.
			if (rawData.Length != 4)
				throw new DecodeDataTypeException("Incorrect size: {0}", rawData.Length);

			// BitConverter reads in the machine's byte order, so on little-endian hosts bytes 0x06
			// 0x00 give 6.
			Min = BitConverter.ToUInt16(rawData, 0);
			Max = BitConverter.ToUInt16(rawData, 2);
		}

		public SlaveConnectionIntervalRangeDataType(ushort minInterval, ushort maxInterval)
			: base(DataFieldType.SlaveConnectionInterval)
		{
			// Accepts 6 to 3200, or 65535; for example, 5 and 3201 both throw.
			if (minInterval < IntervalMinValue || (minInterval > IntervalMaxValue && minInterval != IntervalNotSpecifiedValue))
				throw new ArgumentOutOfRangeException(nameof(minInterval));

			if (maxInterval < IntervalMinValue || (maxInterval > IntervalMaxValue && maxInterval != IntervalNotSpecifiedValue))
				throw new ArgumentOutOfRangeException(nameof(maxInterval));

			// The order test follows the range tests, so a min of 65535 requires a max of 65535
			// too.
			if (maxInterval < minInterval)
				throw new ArgumentOutOfRangeException(nameof(maxInterval), "maxInterval must be equal to or greater than minInterval");

			Min = minInterval;
			Max = maxInterval;

			RawData = StructPack.Pack("HH", minInterval, maxInterval);
		}

		public ushort Min { get; }
		public ushort Max { get; }

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"Min: {Min} * 1.25 ms, Max: {Max} * 1.25 ms";
		}
	}
}
