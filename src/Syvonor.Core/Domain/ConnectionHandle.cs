using System;
using System.Globalization;

namespace Syvonor.Core.Domain
{
    /// <summary>
    /// HCI connection handle. Valid handles run from 0x0001 to 0x0EFF; handle 0 is kept for data
    /// echo, so the constructor refuses it. Implements IConvertible so StructPack can pack it.
    /// </summary>
    public readonly struct ConnectionHandle : IEquatable<ConnectionHandle>, IConvertible
    {
        /// <summary>
        /// Highest handle the HCI specification allows.
        /// </summary>
        private const ushort MaxValue = 0x0EFF;

        /// <summary>
        /// The 12 handle bits of the first field of an ACL header; the top four bits are flags.
        /// </summary>
        private const ushort HandleMask = 0x0FFF;

        /// <summary>
        /// Handle 0, used for data echo.
        /// </summary>
        public static readonly ConnectionHandle DataEchoConnectionHandle = CreateCanBeZero(0);

        public ConnectionHandle(ushort value)
        {
            if (value == 0 || value > MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Connection handle must be in the range 0x0001 - 0x{MaxValue:X4}");
            }

            Value = value;
        }

        private ConnectionHandle(ushort value, bool unused)
        {
            Value = value;
        }

        public ushort Value { get; }

        /// <summary>
        /// Like the constructor, but accepts handle 0.
        /// </summary>
        public static ConnectionHandle CreateCanBeZero(ushort value)
        {
            if (value > MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Connection handle must be in the range 0x0000 - 0x{MaxValue:X4}");
            }

            return new ConnectionHandle(value, false);
        }

        /// <summary>
        /// Reads a little-endian 16-bit field at index and keeps its 12 handle bits, without any
        /// range check.
        /// </summary>
        public static ConnectionHandle UnsafeCreate(byte[] data, int index)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return new ConnectionHandle((ushort)(BitConverter.ToUInt16(data, index) & HandleMask), false);
        }

        public bool Equals(ConnectionHandle other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is ConnectionHandle other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public static bool operator ==(ConnectionHandle left, ConnectionHandle right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionHandle left, ConnectionHandle right)
        {
            return !left.Equals(right);
        }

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
