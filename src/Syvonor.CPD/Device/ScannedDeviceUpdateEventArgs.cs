/*
 * Reports a scanned device together with an Added flag, and lets a handler stop the scan. The
 * device object that raised the event is held only through a weak reference, so the event args do
 * not keep it alive.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.CPD.Device
{
    public class ScannedDeviceUpdateEventArgs : EventArgs
    {
        private WeakReference<ICPDevice> _cpd;
        
        public bool    Added  { get; }
                
        public IBleDevice BleDevice      { get; }

        /// <summary>
        /// Stops scanning only if the device object is still alive; if it has been collected,
        /// nothing is stopped. The reference is then dropped.
        /// </summary>
        public virtual async Task StopScanningAsync(CancellationToken cancellationToken)
        {
            var cpd = GetCpDeviceInstance();
            if (cpd != null)
            {
                await cpd.StopScanningAsync(cancellationToken).ConfigureAwait(false);
            }

            _cpd = null;
        }

        public ScannedDeviceUpdateEventArgs(bool added, IBleDevice bleDevice, ICPDevice cpd)
        {
            if (cpd == null)
            {
                throw new ArgumentNullException(nameof(cpd));
            }

            BleDevice       = bleDevice ?? throw new ArgumentNullException(nameof(bleDevice));
            Added           = added;
            _cpd            = new WeakReference<ICPDevice>(cpd);
        }

        private ICPDevice GetCpDeviceInstance()
        {
            // Returns null when the device object has already been garbage collected.
            if (!_cpd.TryGetTarget(out var value))
            {
                return null;
            }

            return value;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Device: {BleDevice}, Added: {Added}";
        }
    }
}
