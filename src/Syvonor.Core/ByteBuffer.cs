/*
 * Builds and parses byte sequences in one object. The Add methods append to an internal list,
 * while Read and Skip consume from a read cursor that only moves forward. EnsureRemaining checks
 * every read, so a short buffer fails before the cursor moves.
 */
using System;
using System.Collections.Generic;

namespace Syvonor.Core
{
    /// <summary>
    /// A growing byte list written at the end and read from the front. Multi-byte values are little
    /// endian; a read past the end throws InvalidOperationException.
    /// </summary>
    public class ByteBuffer
    {
        private readonly List<byte> _bytes;
        /// <summary>
        /// Index of the next unread byte. It stays between 0 and _bytes.Count because every advance
        /// is checked first, and writes never move it.
        /// </summary>
        private int _readPosition;

        public ByteBuffer(int capacity)
        {
            _bytes = new List<byte>(capacity);
        }

        public ByteBuffer(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // The list copies the array, so later changes to the caller's array do not show up
            // here.
            _bytes = new List<byte>(bytes);
        }

        /// <summary>
        /// Bytes not yet read.
        /// </summary>
        public int RemainingLength => _bytes.Count - _readPosition;

        public void AddByte(byte value)
        {
            _bytes.Add(value);
        }

        public void AddBytes(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            _bytes.AddRange(value);
        }

        public void AddShort(ushort value)
        {
            // Low byte first, so 0x1234 is stored as 0x34 and then 0x12.
            _bytes.Add((byte)value);
            _bytes.Add((byte)(value >> 8));
        }

        public byte ReadByte()
        {
            EnsureRemaining(1);
            return _bytes[_readPosition++];
        }

        public byte[] ReadBytes(int count)
        {
            EnsureRemaining(count);
            var result = _bytes.GetRange(_readPosition, count).ToArray();
            _readPosition += count;
            return result;
        }

        public ushort ReadUshort()
        {
            EnsureRemaining(2);
            // Reassembles the little endian pair, so the bytes 0x34 and 0x12 give 0x1234.
            var value = (ushort)(_bytes[_readPosition] | (_bytes[_readPosition + 1] << 8));
            _readPosition += 2;
            return value;
        }

        public void Skip(int count)
        {
            EnsureRemaining(count);
            _readPosition += count;
        }

        /// <summary>
        /// Everything written, read or not.
        /// </summary>
        public byte[] ToArray()
        {
            return _bytes.ToArray();
        }

        private void EnsureRemaining(int count)
        {
            // Without this check a negative count would pass the remaining-length test, and Skip
            // would then move the cursor backwards.
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            if (count > RemainingLength)
            {
                throw new InvalidOperationException($"Cannot read {count} bytes, {RemainingLength} left");
            }
        }
    }
}
