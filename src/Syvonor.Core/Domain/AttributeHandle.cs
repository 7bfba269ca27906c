using System;

namespace Syvonor.Core.Domain
{
    /// <summary>
    /// ATT attribute handle, 0x0001 to 0xFFFF. Handle 0 is invalid, so the constructors refuse
    /// it; default(AttributeHandle) and UnsafeCreate are the only ways to hold 0. Implements
    /// IConvertible so StructPack can pack it.
    /// </summary>
    public readonly struct AttributeHandle : IEquatable<AttributeHandle>, IComparable<AttributeHandle>, IComparable, IConvertible
    {
        public static readonly AttributeHandle MinHandle = new AttributeHandle(0x0001);

        public static readonly AttributeHandle MaxHandle = new AttributeHandle(0xFFFF);

        public AttributeHandle(ushort value)
        {
            if (value == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Attribute handle 0 is invalid");
            }

            Value = value;
        }

        /// <summary>
        /// Reads the handle as a little-endian 16-bit value at index.
        /// </summary>
        public AttributeHandle(byte[] data, int index = 0)
            : this(BitConverter.ToUInt16(data ?? throw new ArgumentNullException(nameof(data)), index))
        {
        }

        private AttributeHandle(ushort value, bool unused)
        {
            Value = value;
        }

        public ushort Value { get; }

        /// <summary>
        /// Reads a little-endian 16-bit handle at index without checking it.
        /// </summary>
        public static AttributeHandle UnsafeCreate(byte[] data, int index)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return new AttributeHandle(BitConverter.ToUInt16(data, index), false);
        }

        /// <summary>
        /// The next handle; throws OverflowException after MaxHandle.
        /// </summary>
        public AttributeHandle AddOneHandle()
        {
            return new AttributeHandle(checked((ushort)(Value + 1)));
        }

        /// <summary>
        /// The previous handle; throws ArgumentOutOfRangeException before MinHandle.
        /// </summary>
        public AttributeHandle SubOneHandle()
        {
            return new AttributeHandle(checked((ushort)(Value - 1)));
        }

        public bool Equals(AttributeHandle other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is AttributeHandle other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public int CompareTo(AttributeHandle other)
        {
            return Value.CompareTo(other.Value);
        }

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            if (!(obj is AttributeHandle other))
            {
                throw new ArgumentException("Object must be an AttributeHandle", nameof(obj));
            }

            return CompareTo(other);
        }

        public static bool operator ==(AttributeHandle left, AttributeHandle right) => left.Value == right.Value;

        public static bool operator !=(AttributeHandle left, AttributeHandle right) => left.Value != right.Value;

        public static bool operator <(AttributeHandle left, AttributeHandle right) => left.Value < right.Value;

        public static bool operator >(AttributeHandle left, AttributeHandle right) => left.Value > right.Value;

        public static bool operator <=(AttributeHandle left, AttributeHandle right) => left.Value <= right.Value;

        public static bool operator >=(AttributeHandle left, AttributeHandle right) => left.Value >= right.Value;

        public override string ToString()
        {
            return $"0x{Value:X4}";
        }

        #region IConvertible (the 16-bit value)

        public TypeCode GetTypeCode() => TypeCode.UInt16;

        public bool ToBoolean(IFormatProvider provider) => Convert.ToBoolean(Value, provider);

        public byte ToByte(IFormatProvider provider) => Convert.ToByte(Value, provider);

        public char ToChar(IFormatProvider provider) => Convert.ToChar(Value, provider);

        public DateTime ToDateTime(IFormatProvider provider) => ((IConvertible)Value).ToDateTime(provider);

        public decimal ToDecimal(IFormatProvider provider) => Convert.ToDecimal(Value, provider);

        public double ToDouble(IFormatProvider provider) => Convert.ToDouble(Value, provider);

        public short ToInt16(IFormatProvider provider) => Convert.ToInt16(Value, provider);

        public int ToInt32(IFormatProvider provider) => Convert.ToInt32(Value, provider);

        public long ToInt64(IFormatProvider provider) => Convert.ToInt64(Value, provider);

        public sbyte ToSByte(IFormatProvider provider) => Convert.ToSByte(Value, provider);

        public float ToSingle(IFormatProvider provider) => Convert.ToSingle(Value, provider);

        public string ToString(IFormatProvider provider) => ToString();

        public object ToType(Type conversionType, IFormatProvider provider) => ((IConvertible)Value).ToType(conversionType, provider);

        public ushort ToUInt16(IFormatProvider provider) => Value;

        public uint ToUInt32(IFormatProvider provider) => Value;

        public ulong ToUInt64(IFormatProvider provider) => Value;

        #endregion
    }
}
