using System;

namespace Syvonor.Core
{
    public static class BufferHelpers
    {
        /// <summary>
        /// Zero-pads the first dataLen bytes of data up to the next multiple of chunkSize: 5 bytes
        /// with a chunk size of 64 become 64, 64 stay 64 and 65 become 128.
        /// </summary>
        public static byte[] PadBufferToChunkSize(byte[] data, int chunkSize, int dataLen)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (chunkSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkSize));
            }

            if (dataLen < 0 || dataLen > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(dataLen));
            }

            var remainder = dataLen % chunkSize;
            if (remainder == 0 && dataLen == data.Length)
            {
                return data;
            }

            var paddedLength = remainder == 0 ? dataLen : dataLen + chunkSize - remainder;
            var result = new byte[paddedLength];
            Buffer.BlockCopy(data, 0, result, 0, dataLen);
            return result;
        }
    }
}
