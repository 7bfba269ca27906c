using System;
using System.Globalization;
using System.Linq;
using Syvonor.Core;

namespace Syvonor.Domain
{
    /// <summary>
    /// A Bluetooth UUID of 16, 32 or 128 bits. Every UUID stands for a 128-bit value: the short
    /// forms lie on the Bluetooth base UUID 00000000-0000-1000-8000-00805F9B34FB, so
    /// Uuid16(0x180D) equals Uuid128("0000180D-0000-1000-8000-00805F9B34FB").
    /// <para>
    /// Byte forms: ToByteArray and Create(byte[]) use 2 little-endian bytes for a 16-bit UUID and
    /// the text order (most significant byte first) for 32 and 128 bits. Create(data, index,
    /// bitSize) reads the over-the-air order, least significant byte first, for every size;
    /// AsCanonicalBytes writes it (2 bytes for a UUID on the base with a 16-bit value, else 16).
    /// </para>
    /// </summary>
    public abstract class Uuid : IEquatable<Uuid>
    {
        /// <summary>
        /// The Bluetooth base UUID, most significant byte first.
        /// </summary>
        private static readonly byte[] BaseUuid =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x10, 0x00, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB
        };

        /// <summary>
        /// The full 128-bit value, most significant byte first.
        /// </summary>
        private readonly byte[] _fullValue;

        protected Uuid(byte[] fullValue)
        {
            _fullValue = fullValue;
        }

        /// <summary>
        /// The 128-bit value of a 32-bit UUID on the base UUID.
        /// </summary>
        protected static byte[] Expand(uint value)
        {
            var full = (byte[])BaseUuid.Clone();
            full[0] = (byte)(value >> 24);
            full[1] = (byte)(value >> 16);
            full[2] = (byte)(value >> 8);
            full[3] = (byte)value;
            return full;
        }

        /// <summary>
        /// True when the UUID lies on the base UUID with a value that fits 16 bits, so it can be
        /// sent in the 2-byte form.
        /// </summary>
        public bool IsShort => _fullValue[0] == 0 && _fullValue[1] == 0 && _fullValue.Skip(4).SequenceEqual(BaseUuid.Skip(4));

        /// <summary>
        /// True for a UUID held in its 128-bit form.
        /// </summary>
        public bool Is128Bit => this is Uuid128;

        public abstract byte[] ToByteArray();

        /// <summary>
        /// The over-the-air form, least significant byte first: 2 bytes when IsShort, else 16.
        /// </summary>
        public byte[] AsCanonicalBytes()
        {
            if (IsShort)
            {
                return new[] { _fullValue[3], _fullValue[2] };
            }

            return _fullValue.Reverse().ToArray();
        }

        /// <summary>
        /// Attribute protocol PDUs carry 16- or 128-bit UUIDs only; a 32-bit UUID throws
        /// ArgumentException.
        /// </summary>
        public void Expect16Or128Bit(string paramName = null)
        {
            if (this is Uuid32)
            {
                throw new ArgumentException($"A 16-bit or 128-bit UUID is expected, not the 32-bit UUID {this}", paramName);
            }
        }

        /// <summary>
        /// For PDUs that carry a 16-bit UUID only; any other UUID throws ArgumentException.
        /// </summary>
        public void Expect16Bit(string paramName = null)
        {
            if (!(this is Uuid16))
            {
                throw new ArgumentException($"A 16-bit UUID is expected, not {this}", paramName);
            }
        }

        #region Create

        /// <summary>
        /// Parses "0x180D" or "180D" (16 bits), "0x0000180D" or "0000180D" (32 bits), or the
        /// 128-bit text form with or without hyphens.
        /// </summary>
        public static Uuid Create(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            var hex = text.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            switch (hex.Length)
            {
                case 4:
                    return new Uuid16(ushort.Parse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                case 8:
                    return new Uuid32(uint.Parse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                default:
                    return new Uuid128(hex);
            }
        }

        /// <summary>
        /// Builds a UUID from the bytes ToByteArray gives: 2, 4 or 16 bytes.
        /// </summary>
        public static Uuid Create(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            switch (bytes.Length)
            {
                case 2:
                    return new Uuid16(BitConverter.ToUInt16(bytes, 0));
                case 4:
                    return new Uuid32((uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]));
                case 16:
                    return new Uuid128(bytes);
                default:
                    throw new ArgumentException($"A UUID has 2, 4 or 16 bytes, not {bytes.Length}", nameof(bytes));
            }
        }

        /// <summary>
        /// Create(byte[]) on the bytes from index to the end.
        /// </summary>
        public static Uuid Create(byte[] data, int index)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (index < 0 || index > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return Create(data.Skip(index).ToArray());
        }

        /// <summary>
        /// Reads a UUID of bitSize (16, 32 or 128) bits at index as it is sent over the air,
        /// least significant byte first.
        /// </summary>
        public static Uuid Create(byte[] data, int index, int bitSize)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (bitSize != 16 && bitSize != 32 && bitSize != 128)
            {
                throw new ArgumentException($"A UUID has 16, 32 or 128 bits, not {bitSize}", nameof(bitSize));
            }

            var size = bitSize / 8;
            if (index < 0 || index > data.Length - size)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"{size} bytes are needed at {index}, the data has {data.Length}");
            }

            var bytes = new byte[size];
            Array.Copy(data, index, bytes, 0, size);
            if (bitSize != 16)
            {
                Array.Reverse(bytes);
            }

            return Create(bytes);
        }

        #endregion

        #region Equality

        public bool Equals(Uuid other)
        {
            return !ReferenceEquals(other, null) && _fullValue.SequenceEqual(other._fullValue);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Uuid);
        }

        public override int GetHashCode()
        {
            return _fullValue.ComputeHash();
        }

        public static bool operator ==(Uuid left, Uuid right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(Uuid left, Uuid right)
        {
            return !(left == right);
        }

        #endregion

        /// <summary>
        /// A copy of the full 128-bit value, most significant byte first.
        /// </summary>
        protected byte[] CopyFullValue()
        {
            return (byte[])_fullValue.Clone();
        }

        /// <summary>
        /// The full 128-bit value in text form, e.g. "0000180D-0000-1000-8000-00805F9B34FB".
        /// </summary>
        protected string FullValueToString()
        {
            var hex = string.Concat(_fullValue.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            return $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20)}";
        }
    }
}
