using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.CPD
{
    /// <summary>
    /// Represents the status of a scan operation.
    /// </summary>
    /// <remarks>
    /// Provides methods and properties to monitor and control the scanning operation, including checking if a scan is in progress,
    /// retrieving the reason a scan has stopped, waiting for the scan operation to complete, and stopping an ongoing scan.
    /// </remarks>
    public class ScanStatus
    {
        /// <summary>
        /// Once this is set, the status is final: IsScanning returns false and later waits return
        /// the stored reason without touching the device.
        /// </summary>
        private ScanStopReason? _fixedReason;
        /// <summary>
        /// A weak reference, so a status object does not keep the device alive. It is set to null
        /// once the reason is stored.
        /// </summary>
        private WeakReference<ICPDevice> _cpd;

        /// <summary>
        /// Gets the current scanning status.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the device it scanning; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsScanning
        {
            get
            {
                if (_fixedReason != null) return false;

                var cpDevice = GetCpDeviceInstance();
                return cpDevice != null && cpDevice.IsScanning;
            }
        }

        /// <summary>
        /// Gets the reason why the scan stopped, waiting for a scan that is still in progress.
        /// </summary>
        /// <value>
        /// The reason the scan stopped.
        /// </value>
        public async Task<ScanStopReason> GetReasonAsync(CancellationToken cancellationToken)
        {
            // Unlike WaitForScanAsync, this does not store the result, so each call may ask the
            // device again.
            return await GetScanStopReasonAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScanStatus"/> class.
        /// </summary>
        /// <param name="cpd">The CP device.</param>
        public ScanStatus(ICPDevice cpd)
        {
            _ = cpd ?? throw new ArgumentNullException(nameof(cpd));
           _cpd = new WeakReference<ICPDevice>(cpd);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScanStatus"/> class.
        /// </summary>
        /// <param name="fixedReason">The fixed reason.</param>
        public ScanStatus(ScanStopReason fixedReason)
        {
            _fixedReason = fixedReason;
        }

        /// <summary>
        /// Wait for the scan to complete.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token</param>
        /// <returns> The task object representing the asynchronous operation. </returns>
        public virtual async Task<ScanStopReason> WaitForScanAsync(CancellationToken cancellationToken)
        {
            if (_fixedReason == null)
            {
                var reason = await GetScanStopReasonAsync(cancellationToken).ConfigureAwait(false);
                // Store the reason and drop the device reference, so that later calls return
                // immediately.
                _fixedReason = reason;
                _cpd = null;
            }

            return _fixedReason.Value;
        }

        /// <summary>
        /// Stops the ongoing scan.
        /// </summary>
        /// <returns> The task object representing the asynchronous operation. </returns>
        public virtual async Task StopScanningAsync(CancellationToken cancellationToken)
        {
            // Stopping is a no-op when the scan has already ended or the device has been
            // collected.
            if (_fixedReason == null)
            {
                var cpdInstance = GetCpDeviceInstance();
                if (cpdInstance != null)
                {
                    await cpdInstance.StopScanningAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        internal void ScanStopped(ScanStopReason reason)
        {
            _fixedReason = reason;
            _cpd = null;
        }

        private async Task<ScanStopReason> GetScanStopReasonAsync(CancellationToken cancellationToken)
        {
            var cpdInstance = GetCpDeviceInstance();

            // The status waits on the device only while it is still scanning. Any exception from
            // the wait reaches the caller, and no reason is stored.
            if (cpdInstance != null && cpdInstance.IsScanning)
            {
                return await cpdInstance.WaitForScanAsync(cancellationToken).ConfigureAwait(false);
            }

            // If no reason was stored, this returns default(ScanStopReason).
            return _fixedReason.GetValueOrDefault();
        }

        private ICPDevice GetCpDeviceInstance()
        {
            var weakRef = _cpd;
            return weakRef != null && weakRef.TryGetTarget(out var instance) ? instance : null;
        }

        public override string ToString() => $"IsScanning: {IsScanning}, ScanStopReason: {_fixedReason.GetValueOrDefault()}";
    }
}
