/*
 * Wraps an IDevice and passes each buffer read or written to optional callbacks set by the caller;
 * outgoing buffers are passed together with their length. Any exception a callback throws is
 * logged and swallowed, so a failing callback never fails the read or write. Disposing clears both
 * callbacks before disposing the wrapped device.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Syvonor.Logging;

namespace Syvonor.Core.Device
{
    [SuppressMessage("ReSharper", "InvalidXmlDocComment")]
    public class LoggingDevice<T> : DeviceProxy<T> where T : class, IDevice
    {
        public delegate void LogIncomingDataDelegate(byte[] data);

        public delegate void LogOutgoingDataDelegate(byte[] data, int length);

        public T BaseDevice { get; }

        public LogIncomingDataDelegate LogIncommingData { get; set; }

        public LogOutgoingDataDelegate LogOutgoingData { get; set; }

        /// <summary>
        /// Looked up from LogManager on every access.
        /// </summary>
        private ILogger _logger => LogManager.GetLogger<LoggingDevice<T>>();

        public LoggingDevice(T baseDevice)
            : base(baseDevice)
        {
            BaseDevice = baseDevice;
        }

        #region Methods

        public override byte[] Read(int bytesToRead)
        {
            var buffer = base.Read(bytesToRead);
            // There is no null check here: whatever the base device returned, null included,
            // reaches the callback.
            LogIncoming(buffer);
            return buffer;
        }

        public override async Task<AsyncReadResult> ReadAsync(int bytesToRead)
        {
            // Incoming data is logged only after a successful read; if the read faults or is
            // cancelled, the original exception reaches the caller.
            var result = await base.ReadAsync(bytesToRead).ConfigureAwait(false);
            LogIncoming(result.Buffer);
            return result;
        }

        public override void Write(params byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Logged before the write, so the data is reported even if the base write then throws.
            LogOutgoing(data);
            base.Write(data);
        }

        public override async Task WriteAsync(System.Threading.CancellationToken cancellationToken, params byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            LogOutgoing(data);
            await base.WriteAsync(cancellationToken, data).ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                LogIncommingData = null;
                LogOutgoingData = null;
            }

            base.Dispose(disposing);
        }

        private void LogIncoming(byte[] data)
        {
            // The delegate is copied to a local first, so a Dispose or reassignment between the
            // null check and the call cannot leave a null delegate to invoke.
            LogIncomingDataDelegate logger = LogIncommingData;
            if (logger != null)
            {
                try
                {
                    logger(data);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception in LogIncommingData callback ({0})", ex.Message);
                }
            }
        }

        private void LogOutgoing(byte[] data)
        {
            LogOutgoingDataDelegate logger = LogOutgoingData;
            if (logger != null)
            {
                try
                {
                    // The length argument is always the full data.Length.
                    logger(data, data.Length);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception in LogOutgoingData callback ({0})", ex.Message);
                }
            }
        }
        #endregion
    }
}
