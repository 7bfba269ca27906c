/*
 * Sets a device's read timeout for the object's lifetime and restores the kept value on Dispose,
 * so a using block scopes the change.
 */
using Syvonor.Core.Device;
using Syvonor.Logging;
using System;

namespace Syvonor.NoahLink
{
    internal class TemporaryReadTimeout : IDisposable
    {
        public TimeSpan _oldTimeout { get; }

        private IDevice _device;
        /// <summary>
        /// True only while a temporary timeout is applied and not yet restored.
        /// </summary>
        public bool TimeoutChanged => _device != null;

        private static ILogger Logger => LogManager.GetLogger<TemporaryReadTimeout>();

        public TemporaryReadTimeout(IDevice device, TimeSpan? temporaryTimeout)
        {
            if (temporaryTimeout.HasValue)
            {
                _device = device;
                // The value returned here is kept and written back by Dispose.
                _oldTimeout = device.SetReadTimeout(temporaryTimeout.Value);
                Logger.Debug("Temporarily changing ReadTimeout from {0} ms to {1} ms", _oldTimeout, temporaryTimeout.Value);
            }
            else
            {
                // Here _device stays null, so Dispose restores nothing.
                _oldTimeout = device.SetReadTimeout(TimeSpan.FromTicks(-1));
            }
        }

        public void Dispose()
        {
            if (_device != null)
            {
                _device.SetReadTimeout(_oldTimeout);
                // Clearing _device makes repeated Dispose calls no-ops.
                _device = null;
                Logger.Debug("ReadTimeout of {0} ms restored", _oldTimeout);
            }
        }
    }
}
