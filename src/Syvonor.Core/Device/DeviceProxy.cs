/*
 * Base decorator for IDevice: each member forwards to the wrapped device. The virtual members let
 * subclasses such as BufferedDevice and LoggingDevice change reads, writes and disposal while
 * keeping the rest. The proxy owns the wrapped device, since disposing the proxy disposes it too.
 * Because a proxy is itself an IDevice, proxies can wrap one another.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

#nullable enable

namespace Syvonor.Core.Device
{
    [SuppressMessage("ReSharper", "InvalidXmlDocComment")]
    public class DeviceProxy<T> : IDevice where T : class, IDevice
    {
        private readonly T _baseDevice;

        protected T BaseDevice => _baseDevice;

        public DeviceProxy(T? baseDevice)
        {
            // A null device throws here, so none of the forwarding members need a null check.
            _baseDevice = baseDevice ?? throw new ArgumentNullException(nameof(baseDevice));
        }

        #region Properties

        public virtual string DevicePath => _baseDevice.DevicePath;

        public virtual bool IsInitialized => _baseDevice.IsInitialized;

        public virtual bool WasRebooted
        {
            get => _baseDevice.WasRebooted;
            set => _baseDevice.WasRebooted = value;
        }

        public virtual bool IsAttached => _baseDevice.IsAttached;

        #endregion

        #region Methods

        /// <summary>
        /// Returns the proxy rather than the base device, so a chained call keeps going through
        /// this wrapper.
        /// </summary>
        public virtual IDevice Initialize()
        {
            _baseDevice.Initialize();
            return this;
        }

        public virtual void Close()
        {
            _baseDevice.Close();
        }

        public virtual void FlushIncoming()
        {
            _baseDevice.FlushIncoming();
        }

        public virtual byte[] Read(int bytesToRead)
        {
            return _baseDevice.Read(bytesToRead);
        }

        public virtual async Task<AsyncReadResult> ReadAsync(int bytesToRead)
        {
            return await _baseDevice.ReadAsync(bytesToRead).ConfigureAwait(false);
        }

        public virtual void ResetReadBuffer()
        {
            _baseDevice.ResetReadBuffer();
        }

        public virtual void Write(params byte[] data)
        {
            _baseDevice.Write(data);
        }

        public virtual async Task WriteAsync(System.Threading.CancellationToken cancellationToken, params byte[] data)
        {
            await _baseDevice.WriteAsync(cancellationToken, data).ConfigureAwait(false);
        }

        public virtual TimeSpan SetReadTimeout(TimeSpan timeout)
        {
            return _baseDevice.SetReadTimeout(timeout);
        }

        public virtual TimeSpan SetWriteTimeout(TimeSpan timeout)
        {
            return _baseDevice.SetWriteTimeout(timeout);
        }

        /// <summary>
        /// Not virtual, so subclasses cannot override Attach or Detach; both always forward
        /// unchanged.
        /// </summary>
        public void Attach(string owner)
        {
            _baseDevice.Attach(owner);
        }

        public void Detach(string owner)
        {
            _baseDevice.Detach(owner);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("DeviceProxy of: {0}", _baseDevice);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only the disposing path touches the base device; a call with false does nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _baseDevice.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
