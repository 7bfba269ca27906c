/*
 * Holds a minimum and maximum 16-bit interval, either decoded from a four-byte raw payload or
 * built from two values that are range-checked and packed into RawData. Both are counts of 1.25 ms
 * units.
 */
using System;
using CyveZo.Nibelung.Core;

namespace Nibelung.Domain.DataTypes
{
    public class SlaveConnectionIntervalRangeDataType : BaseDataType
    {
        /// <summary>
        /// Valid values run from 6 to 3200 units, that is 7.5 ms to 4000 ms, and 0xFFFF stands for
        /// not specified.
        /// </summary>
        internal const ushort IntervalMinValue = 6;
        internal const ushort IntervalMaxValue = 3200;
        internal const ushort IntervalNotSpecifiedValue = 0xFFFF;

        public ushort Min { get; }
        public ushort Max { get; }

        public SlaveConnectionIntervalRangeDataType(byte[] rawData)
            : base(DataFieldType.SlaveConnectionInterval, rawData)
        {
            if (rawData.Length != 4)
            {
                throw new DecodeDataTypeException("Incorrect size: {0}", rawData.Length);
            }

            // BitConverter reads in the machine's byte order, bytes 0-1 as Min and 2-3 as Max, and
            // this path applies no range check; on a little-endian machine {0x06, 0x00, 0x80,
            // 0x0C} gives Min 6 and Max 3200.
            Min = BitConverter.ToUInt16(rawData, 0);
            Max = BitConverter.ToUInt16(rawData, 2);
        }

        public SlaveConnectionIntervalRangeDataType(ushort minInterval, ushort maxInterval)
            : base(DataFieldType.SlaveConnectionInterval)
        {
            // A value passes when it lies in 6..3200 or is exactly 0xFFFF; 5 and 3201 both throw.
            if (minInterval < IntervalMinValue || (minInterval > IntervalMaxValue && minInterval != IntervalNotSpecifiedValue))
                throw new ArgumentOutOfRangeException(nameof(minInterval));

            if (maxInterval < IntervalMinValue || (maxInterval > IntervalMaxValue && maxInterval != IntervalNotSpecifiedValue))
                throw new ArgumentOutOfRangeException(nameof(maxInterval));

            // 0xFFFF is the largest ushort, so a Max of 0xFFFF passes with any valid Min, while a
            // Min of 0xFFFF needs Max to be 0xFFFF too.
            if (maxInterval < minInterval)
                throw new ArgumentOutOfRangeException(
                    nameof(maxInterval),
                    "maxInterval must be equal to or greater than minInterval");

            this.Min = minInterval;
            this.Max = maxInterval;
            // The two values are packed min first, then max, using the "HH" format.
            this.RawData = StructPack.Pack("HH", minInterval, maxInterval);
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Min: {Min} * 1.25 ms, Max: {Max} * 1.25 ms";
        }
    }
}
