using System;

namespace Syvonor.Core.Device
{
    /// <summary>
    /// Result of IDevice.ReadAsync: the bytes read, an empty buffer on time-out.
    /// </summary>
    public class AsyncReadResult
    {
        public AsyncReadResult(byte[] buffer)
        {
            Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        }

        /// <summary>
        /// Keeps the first bytesRead bytes of buffer.
        /// </summary>
        public AsyncReadResult(byte[] buffer, int bytesRead)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (bytesRead < 0 || bytesRead > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(bytesRead));
            }

            Buffer = bytesRead == buffer.Length ? buffer : buffer.SubArray(0, bytesRead);
        }

        public byte[] Buffer { get; }
    }
}
