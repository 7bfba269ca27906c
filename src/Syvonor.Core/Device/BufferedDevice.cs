/*
 * Wraps an IDevice so that reads and writes reach it in fixed-size chunks. Reads ask the base
 * device for exactly ReadChunkSize bytes at a time and keep that chunk in _readBuffer. Callers get
 * slices of it, so one base read can serve several small calls and one large call can span several
 * chunks. Writes go out after BufferHelpers pads them against WriteChunkSize. Either size may be
 * -1, which turns that direction into a plain pass-through. Each read and write requires the base
 * device to be initialized first, and both directions are logged as hex at debug level.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Syvonor.Logging;

namespace Syvonor.Core.Device
{
    [SuppressMessage("ReSharper", "InvalidXmlDocComment")]
    public class BufferedDevice<T> : DeviceProxy<T> where T : class, IDevice
    {
        /// <summary>
        /// Looked up from LogManager on every access rather than stored in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<BufferedDevice<T>>();
        private readonly T _baseDevice;
        private readonly int _readChunkSize;
        private readonly int _writeChunkSize;
        /// <summary>
        /// _readBuffer holds the last chunk taken from the base device, and _readBufferIndex is the
        /// position of its next unread byte. Length minus index is therefore what is still
        /// buffered.
        /// </summary>
        private byte[] _readBuffer;
        private int _readBufferIndex;

        /// <summary>
        /// Each chunk size must be at least 1, or exactly -1 for no chunking; 0 and any other
        /// negative value throw. The read index starts at readChunkSize, which marks the
        /// not-yet-filled buffer as fully consumed.
        /// </summary>
        public BufferedDevice(T baseDevice, int readChunkSize, int writeChunkSize)
            : base(baseDevice)
        {
            if (readChunkSize < 1 && readChunkSize != -1)
            {
                throw new ArgumentOutOfRangeException(nameof(readChunkSize));
            }

            if (writeChunkSize < 1 && writeChunkSize != -1)
            {
                throw new ArgumentOutOfRangeException(nameof(writeChunkSize));
            }

            _baseDevice = baseDevice;
            _readChunkSize = readChunkSize;
            _writeChunkSize = writeChunkSize;
            _readBufferIndex = readChunkSize;
        }

        /// <summary>
        /// Same object as DeviceProxy's protected BaseDevice, exposed publicly here.
        /// </summary>
        public T BaseDevice => _baseDevice;

        public int ReadChunkSize => _readChunkSize;

        public int WriteChunkSize => _writeChunkSize;

        #region Methods

        /// <summary>
        /// Returns exactly bytesToRead bytes, unless a base read comes back null or empty, in which
        /// case that result is returned instead. A request of 0 gives an empty array and negative
        /// requests throw.
        /// </summary>
        public override byte[] Read(int bytesToRead)
        {
            MustBeInitialized();

            switch (bytesToRead)
            {
                // The zero case must come first, so that the next case catches only negative
                // values.
                case < 1 when bytesToRead == 0:
                    return Array.Empty<byte>();
                case < 1:
                    throw new ArgumentOutOfRangeException(nameof(bytesToRead));
            }

            if (_readChunkSize == -1)
            {
                // No chunk size, just return all the data we got
                return InnerReadChunk(bytesToRead);
            }

            // Is one request enough?
            if (bytesToRead <= _readChunkSize)
            {
                return ReadDataWithMaxChunkSize(bytesToRead);
            }

            // Not enough! Keep requesting data...
            var outBuffer = new byte[bytesToRead];
            var outBufferIndex = 0;
            // Example with ReadChunkSize 64 and 150 bytes requested: chunks of 64, 64 and 22 are
            // asked for. Each one returns exactly that many bytes unless its base read comes back
            // null or empty.
            while (bytesToRead > 0)
            {
                var bytesToReadInChunk = Math.Min(_readChunkSize, bytesToRead);

                var chunkBuffer = ReadDataWithMaxChunkSize(bytesToReadInChunk);
                // A null (timeout) or empty chunk ends the read and is returned as is. Bytes
                // already collected in outBuffer go back in front of the unread ones, so the next
                // read returns them first.
                if (chunkBuffer == null || chunkBuffer.Length == 0)
                {
                    if (outBufferIndex > 0)
                    {
                        // _readBuffer is non-null here, because an earlier chunk succeeded. The
                        // rebuilt buffer may have any length, which later reads allow because they
                        // measure bytesLeft from its Length.
                        _readBuffer = outBuffer.Take(outBufferIndex).Concat(_readBuffer.Skip(_readBufferIndex)).ToArray();
                        _readBufferIndex = 0;
                    }
                    return chunkBuffer;
                }

                Array.Copy(chunkBuffer, 0, outBuffer, outBufferIndex, chunkBuffer.Length);
                outBufferIndex += chunkBuffer.Length;
                bytesToRead -= chunkBuffer.Length;
            }

            return outBuffer;
        }

        /// <summary>
        /// Same chunking as Read, except that each chunk is awaited through
        /// ReadAsyncDataWithMaxChunkSize and the result is wrapped in AsyncReadResult.
        /// </summary>
        public override async Task<AsyncReadResult> ReadAsync(int bytesToRead)
        {
            MustBeInitialized();

            switch (bytesToRead)
            {
                case < 1 when bytesToRead == 0:
                    return new AsyncReadResult(Array.Empty<byte>());
                case < 1:
                    throw new ArgumentOutOfRangeException(nameof(bytesToRead));
            }

            if (_readChunkSize == -1)
            {
                // No chunk size, just return all the data we got
                return await InnerReadChunkAsync(bytesToRead).ConfigureAwait(false);
            }

            // Is one request enough?
            if (bytesToRead <= _readChunkSize)
            {
                return await ReadAsyncDataWithMaxChunkSize(bytesToRead).ConfigureAwait(false);
            }

            // Not enough! Keep requesting data...
            var outBuffer = new byte[bytesToRead];
            var outBufferIndex = 0;
            while (bytesToRead > 0)
            {
                // bytesToRead counts down by the number of bytes each chunk actually returned.
                var bytesToReadInChunk = Math.Min(_readChunkSize, bytesToRead);

                var chunkBufferResult = await ReadAsyncDataWithMaxChunkSize(bytesToReadInChunk).ConfigureAwait(false);
                var chunkBuffer = chunkBufferResult.Buffer;

                Array.Copy(chunkBuffer, 0, outBuffer, outBufferIndex, chunkBuffer.Length);
                outBufferIndex += chunkBuffer.Length;
                bytesToRead -= chunkBuffer.Length;
            }

            return new AsyncReadResult(outBuffer);
        }

        public override void Write(params byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            MustBeInitialized();

            // Null data has already thrown before the initialization check. The padded buffer, not
            // the caller's array, is what gets both logged and sent.
            var dataToWrite = GetPaddedData(data);
            LogOutgoingData(dataToWrite);
            _baseDevice.Write(dataToWrite);
        }

        /// <summary>
        /// Same as Write. The cancellation token is passed only to the base device's WriteAsync.
        /// </summary>
        public override async Task WriteAsync(System.Threading.CancellationToken cancellationToken, params byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            MustBeInitialized();

            var dataToWrite = GetPaddedData(data);
            LogOutgoingData(dataToWrite);
            await _baseDevice.WriteAsync(cancellationToken, dataToWrite).ConfigureAwait(false);
        }

        /// <summary>
        /// Resets the base device first. It then sets the index to the buffer's length, so
        /// bytesLeft becomes 0 and any buffered bytes are dropped. With no buffer yet, the index
        /// returns to its starting value.
        /// </summary>
        public override void ResetReadBuffer()
        {
            base.ResetReadBuffer();
            _readBufferIndex = _readBuffer?.Length ?? _readChunkSize;
        }

        /// <summary>
        /// Serves at most one chunk: first from what is left in _readBuffer, then from a single new
        /// base read of exactly ReadChunkSize bytes. Because bytesToRead never exceeds the chunk
        /// size, the leftover plus one new chunk always covers the request. Example with chunk 64,
        /// index 60 (4 bytes left) and a request for 10: the 4 bytes are copied, a new 64-byte
        /// chunk is read, 6 bytes of it are copied, and the index becomes 6.
        /// </summary>
        private byte[] ReadDataWithMaxChunkSize(int bytesToRead)
        {
            if (_readChunkSize != -1 && bytesToRead > _readChunkSize)
            {
                throw new ArgumentException($"bytesToRead ({bytesToRead}) cannot be larger than readChunkSize ({_readChunkSize})");
            }

            var dataBuffer = new byte[bytesToRead];
            // A null _readBuffer makes the whole expression null, so bytesLeft is 0 before the
            // first base read.
            var bytesLeft = (_readBuffer?.Length - _readBufferIndex) ?? 0;
            if (bytesLeft >= bytesToRead)
            {
                Array.Copy(_readBuffer, _readBufferIndex, dataBuffer, 0, bytesToRead);
                _readBufferIndex += bytesToRead;
                return dataBuffer;
            }
            
            if (bytesLeft > 0)
            {
                Array.Copy(_readBuffer, _readBufferIndex, dataBuffer, 0, bytesLeft);
            }

            var dataBufferIndex = bytesLeft;
            var bytesLeftToRead = bytesToRead - bytesLeft;

            // The leftover bytes have only been copied, not consumed. If this read returns null or
            // empty, the index is unchanged and those bytes are served again on the next call.
            var newBuffer = InnerReadChunk(_readChunkSize);
            if (newBuffer == null)
            {
                // null is only returned if reading has timed out
                return null;
            }

            if (newBuffer.Length == 0)
            {
                // This should only happen if read-timeout is <= 0 in which case we 
                // simply return an empty buffer here.
                return Array.Empty<byte>();
            }

            _readBuffer = newBuffer;

            // A base read that is shorter or longer than the chunk would break the slicing
            // arithmetic, so it throws BufferedDeviceException.
            if (_readBuffer.Length != _readChunkSize)
            {
                throw new BufferedDeviceException("Expected baseDevice to read {0} bytes but got {1}", _readChunkSize, _readBuffer.Length);
            }

            Array.Copy(_readBuffer, 0, dataBuffer, dataBufferIndex, bytesLeftToRead);
            _readBufferIndex = bytesLeftToRead;

            return dataBuffer;
        }

        /// <summary>
        /// Async counterpart of ReadDataWithMaxChunkSize, with the same slicing and index updates.
        /// The Buffer of the base device's result is used directly.
        /// </summary>
        private async Task<AsyncReadResult> ReadAsyncDataWithMaxChunkSize(int bytesToRead)
        {
            if (_readChunkSize != -1 && bytesToRead > _readChunkSize)
            {
                throw new ArgumentException($"bytesToRead ({bytesToRead}) cannot be larger than readChunkSize ({_readChunkSize})");
            }

            var bytesLeft = _readBuffer == null ? 0 : _readBuffer.Length - _readBufferIndex;
            var dataBuffer = new byte[bytesToRead];
            if (bytesLeft >= bytesToRead)
            {
                Array.Copy(_readBuffer, _readBufferIndex, dataBuffer, 0, bytesToRead);
                _readBufferIndex += bytesToRead;
                return new AsyncReadResult(dataBuffer);
            }
            
            if (bytesLeft > 0)
            {
                Array.Copy(_readBuffer, _readBufferIndex, dataBuffer, 0, bytesLeft);
            }

            var dataBufferIndex = bytesLeft;
            var bytesLeftToRead = bytesToRead - bytesLeft;

            var newBuffer = (await InnerReadChunkAsync(_readChunkSize).ConfigureAwait(false)).Buffer;

            if (newBuffer.Length == 0)
            {
                // This should only happen if read-timeout is <= 0 in which case we 
                // simply return an empty buffer here.
                return new AsyncReadResult(Array.Empty<byte>());
            }

            _readBuffer = newBuffer;

            if (_readBuffer.Length != _readChunkSize)
            {
                throw new BufferedDeviceException("Expected baseDevice to read {0} bytes but got {1}", _readChunkSize, _readBuffer.Length);
            }

            Array.Copy(_readBuffer, 0, dataBuffer, dataBufferIndex, bytesLeftToRead);
            _readBufferIndex = bytesLeftToRead;

            return new AsyncReadResult(dataBuffer);
        }

        /// <summary>
        /// Every synchronous base read in this class goes through here, so incoming data is logged
        /// in one place.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private byte[] InnerReadChunk(int bytesToRead)
        {
            var buffer = _baseDevice.Read(bytesToRead);
            LogIncomingData(buffer);
            return buffer;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task<AsyncReadResult> InnerReadChunkAsync(int bytesToRead)
        {
            var result = await _baseDevice.ReadAsync(bytesToRead).ConfigureAwait(false);
            LogIncomingData(result.Buffer);
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void LogIncomingData(byte[] data)
        {
            // Null and empty buffers are not logged.
            if (data != null && data.Length != 0 && Logger.IsDebugEnabled)
            {
                Logger.Debug("<< " + data.ToHexString(false));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void LogOutgoingData(byte[] data)
        {
            // Logs every outgoing buffer once debug logging is on, including an empty one.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(">> " + data.ToHexString(false));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void MustBeInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Initialized must be called first");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private byte[] GetPaddedData(byte[] data)
        {
            // With -1 the data is sent unchanged. Otherwise BufferHelpers pads it using
            // _writeChunkSize and the original length.
            if (_writeChunkSize == -1)
            {
                return data;
            }

            var dataLen = data.Length;
            return BufferHelpers.PadBufferToChunkSize(data, _writeChunkSize, dataLen);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            string chunkSizeToString(int chunkSize)
            {
                return chunkSize == 0 ? "disabled" : chunkSize + " bytes";
            }
            
            return string.Format("BufferedDevice:\n Base Device Type: {0}\n Chunk Size      : {1}\n Base Device     : {2}", 
                _baseDevice.GetType(),
                "Read " + chunkSizeToString(_readChunkSize) + ", Write " + chunkSizeToString(_writeChunkSize),
                _baseDevice);
        }

        #endregion
    }
}
