using System;
using System.Collections.Generic;
using System.Linq;

namespace Syvonor.Core
{
    /// <summary>
    /// A default instance has a null buffer. Only the constructor sets one.
    /// </summary>
    public readonly struct UpdateData
    {
        private readonly byte[] _buffer;

        public IReadOnlyCollection<byte> Data { get; }
        public int Address { get; }

        public UpdateData(byte[] data, int address)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (address < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(address));
            }

            // Copied so that later changes to the caller's array cannot alter this block. Data
            // exposes the copy read-only.
            _buffer = data.ToArray();
            Data = _buffer;
            Address = address;
        }

        /// <summary>
        /// Calculate a combined length of firmware updates.
        /// </summary>
        public static int TotalLength(UpdateData[] updates)
        {
            if (updates == null)
            {
                throw new ArgumentNullException(nameof(updates));
            }

            // Adds byte counts only. Gaps and overlaps between block addresses are not taken into
            // account.
            return updates.Sum(u => u._buffer.Length);
        }

        /// <summary>
        /// Given an IEnumerable of update data, combine them into a single
        /// block starting at address, of length specified, which can be
        /// of zero length.
        /// If there are gaps which would mean the block is not contiguous,
        /// multiple blocks will be returned.
        /// </summary>
        public static List<UpdateData> GetFirmwareChunksToWrite(IEnumerable<UpdateData> updateData, int address, int length)
        {
            if (updateData == null)
            {
                throw new ArgumentNullException(nameof(updateData));
            }

            if (address < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(address));
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // Example: address 0x100, length 64, with 16-byte blocks at 0x100 and 0x120. The
            // result is two chunks: 16 bytes at 0x100 and 16 bytes at 0x120.
            var result = new List<UpdateData>();
            var endAddress = address + length;
            var buf = new byte[length];
            var count = 0;
            var expectedAddress = address;
            var blockAddress = address;

            // Only blocks that start inside [address, endAddress] are taken, in address order,
            // including one that starts exactly at endAddress. A block that starts before address
            // is skipped, even if it reaches into the range.
            foreach (var ud in updateData
                .Where(u => u.Address >= address && u.Address <= endAddress)
                .OrderBy(u => u.Address))
            {
                // Any start other than expectedAddress, including one that overlaps the previous
                // block, closes the current chunk and opens a new one.
                if (ud.Address != expectedAddress)
                {
                    if (count > 0)
                    {
                        result.Add(new UpdateData(buf.Take(count).ToArray(), blockAddress));
                        count = 0;
                    }

                    expectedAddress = blockAddress = ud.Address;
                }

                // Limited to the room left before endAddress, so a block that runs past the requested
                // length is cut short.
                var amountToCopy = Math.Min(ud.Data.Count, endAddress - expectedAddress);
                Buffer.BlockCopy(ud._buffer, 0, buf, count, amountToCopy);
                count += amountToCopy;
                expectedAddress += amountToCopy;
            }

            // Flushes the last chunk. If no block matched, the list is empty.
            if (count > 0)
            {
                result.Add(new UpdateData(buf.Take(count).ToArray(), blockAddress));
            }

            return result;
        }

        public static List<UpdateData> AlignAndPadUpdateData(IEnumerable<UpdateData> updateData)
        {
            if (updateData == null)
            {
                throw new ArgumentNullException(nameof(updateData));
            }

            // Each block is aligned on its own. Neighbouring blocks are not merged, so padded
            // results may overlap.
            return updateData.Select(AlignAndPadUpdateData).ToList();
        }

        /// <summary>
        /// Align and pad UpdateData to the FC board block size (16 bytes).
        /// This will ensure there is consistency across updates where blocks
        /// are received overlapping each other with different data.
        /// 
        /// Doesn't try to work out what is currently in the flash - assumes if you
        /// are padding, you are padding from virgin flash and therefore 0xff
        /// is the correct padding character.
        /// </summary>
        public static UpdateData AlignAndPadUpdateData(UpdateData updateData)
        {
            var address = updateData.Address;
            var tempBuffer = updateData._buffer;
            int numPadBytes;

            // Data starting on odd bytes is meaningless, start at -1 in this case.
            // Use 0xff in the padding here to indicate unused memory.
            if ((address & 1) == 1)
            {
                // Prepending one 0xff byte moves the start back one address while every data byte
                // keeps its address.
                var temp = new byte[tempBuffer.Length + 1];
                temp[0] = 0xff;
                Buffer.BlockCopy(tempBuffer, 0, temp, 1, tempBuffer.Length);
                tempBuffer = temp;
                address--;
            }

            // The low four bits give the length mod 16. Example: 5 bytes at 0x1001 become 6 bytes
            // at 0x1000, then 10 bytes of 0xff pad them to 16.
            numPadBytes = tempBuffer.Length & 0x0f;

            if (numPadBytes > 0)
            {
                numPadBytes = 16 - numPadBytes;
                var padded = new byte[tempBuffer.Length + numPadBytes];
                Buffer.BlockCopy(tempBuffer, 0, padded, 0, tempBuffer.Length);

                for (int i = tempBuffer.Length; i < tempBuffer.Length + numPadBytes; i++)
                {
                    padded[i] = 0xff;
                }

                tempBuffer = padded;
            }

            // The constructor copies again, so the result never shares the input's array.
            return new UpdateData(tempBuffer, address);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiplication wrap instead of throwing in a checked build.
                // 397 spreads the buffer hash before Address is XORed in.
                return (HashHelpers.ComputeHash(_buffer) * 397) ^ Address;
            }
        }
    }
}
