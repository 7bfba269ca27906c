using System;
using System.IO;

namespace Syvonor.Core
{
    public static class ByteExtensions
    {
        /// <summary>
        /// Copies length bytes from index, or fewer when the array ends first: a 5-byte array
        /// gives 2 bytes for SubArray(3, 10).
        /// </summary>
        public static byte[] SubArray(this byte[] data, int index, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (index < 0 || index > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            var result = new byte[Math.Min(length, data.Length - index)];
            Buffer.BlockCopy(data, index, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Copies data into a new array of length bytes, filled up with zeros.
        /// </summary>
        public static byte[] PadBuffer(this byte[] data, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (length < data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), $"Cannot pad {data.Length} bytes to {length}");
            }

            var result = new byte[length];
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
            return result;
        }

        /// <summary>
        /// Writes data at the stream's current position.
        /// </summary>
        public static void Append(this MemoryStream stream, byte[] data)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            stream.Write(data, 0, data.Length);
        }
    }
}
