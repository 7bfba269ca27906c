/*
 * Sets the LEDs by opening the USB device for each call. Each call gets the device from the
 * delegate, initializes it, builds a LedControlDirect over a new AirLink and AirLinkProtocol, and
 * sends the patterns. The device is closed afterwards only if it was not initialized before the
 * call, so a device that is already in use stays open. All other overloads funnel into the
 * nullable overload.
 */
namespace Syvonor.CPD
{
    using Syvonor.Core.Device;
    using Syvonor.NoahLink;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    internal class LedControlConditional : ILedControl
    {
        /// <summary>
        /// Invoked on every LED call, so each call works on whatever device the delegate returns at
        /// that moment.
        /// </summary>
        private readonly Func<IDevice> _getUsbDevice;

        public LedControlConditional(Func<IDevice> getUsbDevice)
        {
            _getUsbDevice = getUsbDevice;
        }

        public async Task SetLedsAsync(LedPattern left, LedPattern right, CancellationToken cancellationToken)
        {
            // The casts select the nullable overload, so this call does not recurse into itself.
            await SetLedsAsync((LedPattern?) left, (LedPattern?) right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
        {
            var device = _getUsbDevice.Invoke();
            // Read before Initialize so that the finally block knows whether this call was the one
            // that opened the device.
            var wasInitialized = device.IsInitialized;
            device.Initialize();

            try
            {
                var ledControl = new LedControlDirect(
                    new AirLink(new AirLinkProtocol(device)));

                await ledControl.SetLedsAsync(left, right, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (!wasInitialized)
                {
                    device.Close();
                }
            }
        }

        public async Task SetLedsAsync(LedPattern both, CancellationToken cancellationToken)
        {
            await SetLedsAsync(both, both, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsOffAsync(CancellationToken cancellationToken)
        {
            // This class turns the lights off with LedPattern.NoLight, like the other implementations.
            await SetLedsAsync(LedPattern.NoLight, LedPattern.NoLight, cancellationToken).ConfigureAwait(false);
        }
    }
}
