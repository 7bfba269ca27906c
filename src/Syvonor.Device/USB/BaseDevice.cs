/*
 * Holds the state the device classes share and leaves all I/O (open, close, read, write, timeouts,
 * buffer reset) to subclasses through abstract members. Owners attach and detach by name, and
 * IsAttached counts them under the same lock those calls take. Dispose() runs the virtual
 * Dispose(true) and then suppresses finalization, while the finalizer runs Dispose(false); the
 * base Dispose(bool) does nothing of its own.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Device;
using Syvonor.Logging;

namespace Syvonor.Device.USB
{
    /// <summary>
    /// Common part of the low level devices: initialization and reboot state, the owners that
    /// attached to the device, and the Dispose pattern.
    /// </summary>
    public abstract class BaseDevice : IDevice
    {
        /// <summary>
        /// A set, so attaching the same owner twice counts once and a single Detach removes it;
        /// every access locks the set itself.
        /// </summary>
        private readonly HashSet<string> _owners = new HashSet<string>();

        private static ILogger Logger => LogManager.GetLogger<BaseDevice>();

        ~BaseDevice()
        {
            Dispose(false);
        }

        public abstract string DevicePath { get; }

        public bool IsInitialized { get; protected set; }

        public bool WasRebooted { get; set; }

        /// <summary>
        /// True while at least one owner is attached.
        /// </summary>
        public bool IsAttached
        {
            get
            {
                lock (_owners)
                {
                    return _owners.Count > 0;
                }
            }
        }

        public abstract IDevice Initialize();

        public abstract void Close();

        public abstract void FlushIncoming();

        public abstract byte[] Read(int bytesToRead);

        public abstract Task<AsyncReadResult> ReadAsync(int bytesToRead);

        public abstract void ResetReadBuffer();

        public abstract void Write(params byte[] data);

        public abstract Task WriteAsync(CancellationToken cancellationToken, params byte[] data);

        public abstract TimeSpan SetReadTimeout(TimeSpan timeout);

        public abstract TimeSpan SetWriteTimeout(TimeSpan timeout);

        public void Attach(string owner)
        {
            lock (_owners)
            {
                _owners.Add(owner);
            }

            Logger.Debug("Attach({0}): {1}", owner, DevicePath);
        }

        public void Detach(string owner)
        {
            lock (_owners)
            {
                // Removing an owner that never attached does nothing and does not throw.
                _owners.Remove(owner);
            }

            Logger.Debug("Detach({0}): {1}", owner, DevicePath);
        }

        public void Dispose()
        {
            Dispose(true);
            // After Dispose(true) has run, this keeps the finalizer from calling Dispose(false) on
            // the same object a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is false when called from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
