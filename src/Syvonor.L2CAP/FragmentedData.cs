/*
 * Collects fragments of a known total length into one preallocated buffer, recording each
 * fragment's size so the largest can be reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.L2CAP
{
    public class FragmentedData
    {
        private int _index;
        private readonly List<int> _fragmentSizes;

        public byte[] Buffer { get; }

        /// <summary>
        /// Enumerable.Max throws InvalidOperationException if no fragment has been added yet.
        /// </summary>
        public int LongestFragment => _fragmentSizes.Max();

        public FragmentedData(int totalLength)
        {
            _fragmentSizes = new List<int>();
            Buffer = new byte[totalLength];
        }

        /// <summary>
        /// Appends data at the current offset and returns true once the buffer is full. Example:
        /// with 50 bytes expected, adding 23, 23 and 4 returns false, false, true; adding 5 instead
        /// of 4 throws, since 46 + 5 exceeds 50.
        /// </summary>
        public bool AddData(byte[] data)
        {
            if (_index + data.Length > Buffer.Length)
            {
                throw new InvalidOperationException($"Adding more data than expected. Buffer left: {Buffer.Length - _index}, Data size: {data.Length}");
            }

            _fragmentSizes.Add(data.Length);

            Array.Copy(data, 0, Buffer, _index, data.Length);

            _index += data.Length;

            return _index >= Buffer.Length;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Data received: {_index}, Expected length: {Buffer.Length}";
        }
    }
}
