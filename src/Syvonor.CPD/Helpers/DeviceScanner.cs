/*
 * Runs one BLE scan at a time through an extender, and the start, stop, pause and resume paths
 * share the stored scan settings and timing fields. StartScanningAsync validates the timeout and
 * stores it along with the duplicate-filter flag and the 1M PHY parameters. The private start then
 * builds a discover configuration and records the start time. The stop path tells the extender and
 * host to stop and marks the current ScanStatus stopped. PauseScanningAsync stops without the
 * final flag and notes the stop time, so ResumeScanningAsync can restart with only the time left.
 * A TaskCompletionSource created on start lets WaitForScanAsync wait until FreeScanStopEvent or
 * Dispose completes it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.GAP;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LeScan;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Internal;
using Syvonor.GAP;

namespace Syvonor.CPD.Helpers
{
    public class DeviceScanner : IDisposable
    {
        private readonly ICPDeviceEx _cpDeviceEx;
        private readonly ICPDExenderHost _extenderHost;
        private readonly ICPDExtender _extender;

        /// <summary>
        /// Created by a start when it is null and completed only by FreeScanStopEvent; found-device
        /// reports are forwarded only while it is non-null.
        /// </summary>
        private TaskCompletionSource<bool> _scanStopped;
        /// <summary>
        /// True from a pause that actually stopped a scan until the matching resume; while true it
        /// also makes a second pause return false.
        /// </summary>
        private bool _wasScanning;
        private bool _disposed;

        /// <summary>
        /// Status returned by the last successful start; it is cleared after being told the scan
        /// stopped, so it is notified once.
        /// </summary>
        private ScanStatus _currentScanStatus;

        public ScanStopReason LastScanStopReason { get; private set; }
        public bool IsScanning { get; private set; }
        public bool UsingWhitelist { get; set; }

        public DiscoverCallback OnScanDeviceFound { get; set; }
        public ScanTimeoutCallback OnScanTimeout { get; set; }

        /// <summary>
        /// Kept between calls so a resume restarts with the same duplicate filter and only the
        /// remaining timeout; the start and stop times are local DateTime.Now readings.
        /// </summary>
        private bool _scanParmOnce;
        private TimeSpan _scanTimeout;
        private DateTime _scanStartTime;
        private DateTime _scanStopTime;

        private LeExtendedScanPhyParameters _scanPhy1M;

        public DeviceScanner(ICPDeviceEx cpDeviceEx, ICPDExenderHost extenderHost, ICPDExtender extender)
        {
            _cpDeviceEx = cpDeviceEx;
            _extenderHost = extenderHost;
            _extender = extender;
        }

        public async Task<ScanStatus> StartScanningAsync(StartScanParameters scanParameters , CancellationToken cancellationToken = default(CancellationToken))
        {
            // Negative timeouts other than WaitIndefinitely throw here, before any host call is
            // made.
            ValidateScanTimeout(scanParameters.Timeout);
            _extenderHost.BeforeScan();

            // A zero timeout returns a Timeout status without scanning, although BeforeScan has
            // already been called.
            if (scanParameters.Timeout.Ticks == 0)
            {
                // defensive. corresponds to hardware behavior.
                return new ScanStatus(ScanStopReason.Timeout);
            }

            _scanParmOnce = scanParameters.Once;
            _scanTimeout = scanParameters.Timeout;
            scanParameters.ValidateScanParameters(scanParameters.ScanTiming);
            // The millisecond interval and window are converted to controller units once here, and
            // every resume reuses them unchanged.
            _scanPhy1M = new LeExtendedScanPhyParameters(
                    scanParameters.Active ? LeExtendedScanTypes.Active : LeExtendedScanTypes.Passive,
                    ParameterUnitConverter.ScanIntervalMsToUnits(scanParameters.ScanIntervalMs),
                    ParameterUnitConverter.ScanWindowMsToUnits(scanParameters.ScanWindowMs));


            var status = await StartScanningInternalAsync(cancellationToken).ConfigureAwait(false);
            return status;
        }

        public async Task StopScanningAsync(ScanStopReason reason, CancellationToken cancellationToken)
        {
            await StopScanningInternalAsync(true, reason, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> PauseScanningAsync(CancellationToken cancellationToken)
        {
            // A pause is already pending, so the saved state is kept and nothing is stopped again.
            if (_wasScanning)
            {
                // nothing to do.
                return false;
            }

            // we save _wasScanning to make sure we don't pause twice in a row.
            _wasScanning = IsScanning;

            if (_wasScanning)
            {
                // The firmware requirement is checked only when a scan is actually running, and
                // before it is stopped.
                await _cpDeviceEx.NeedFirmwareVersionAsync(
                    CpdInternalConsts.FirmwareVersions.VersionNeededForAutoPauseScan,
                    "in order to auto-pause scanning on connect. You have to manually stop and start scanning",
                    cancellationToken).ConfigureAwait(false);

                // Non-final stop that keeps the previous stop reason; the stop time recorded next
                // feeds the remaining-time arithmetic in ResumeScanningAsync.
                await StopScanningInternalAsync(false, LastScanStopReason, cancellationToken).ConfigureAwait(false);
                _scanStopTime = DateTime.Now;
            }

            return _wasScanning;
        }

        public async Task ResumeScanningAsync(CancellationToken cancellationToken)
        {
            if (_wasScanning)
            {
                // Example: a 10 s timeout paused after 4 s restarts with 6 s, and if more than the
                // timeout has elapsed the remainder is clamped to 0. WaitIndefinitely is passed
                // through unchanged.
                if (_scanTimeout != CpdConsts.WaitIndefinitely)
                {
                    var timeSpent = (_scanStopTime - _scanStartTime);
                    var timeLeft = _scanTimeout - timeSpent;
                    if ((long)timeLeft.TotalMilliseconds < 0)
                        timeLeft = TimeSpan.FromMilliseconds(0);
                    _scanTimeout = timeLeft;
                }

                // this way there's no infinite recursion.
                _wasScanning = false;
                // _wasScanning is cleared first so a later pause works again; the restart goes
                // straight to the private start and skips the validation and zero-timeout check in
                // StartScanningAsync.
                await StartScanningInternalAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns None at once when no event exists; otherwise it waits until FreeScanStopEvent
        /// completes the event, which a stop alone does not do, and then reports the last stop
        /// reason.
        /// </summary>
        public async Task<ScanStopReason> WaitForScanAsync()
        {
            if (_scanStopped != null)
            {
                await _scanStopped.Task;
                return LastScanStopReason;
            }
            return ScanStopReason.None;
        }

        public void FreeScanStopEvent()
        {
            // Completes any waiter and drops the event so the next start creates a fresh one;
            // exceptions here are swallowed.
            try
            {
                _scanStopped?.TrySetResult(true);
                _scanStopped = null;
            }
            catch (Exception)
            {
            }
        }

        private async Task<ScanStatus> StartScanningInternalAsync(CancellationToken cancellationToken)
        {
            // After Dispose, a start reports Error without calling the extender.
            if (_disposed)
                return new ScanStatus(ScanStopReason.Error);

            if (_scanStopped == null)
            {
                // RunContinuationsAsynchronously keeps WaitForScanAsync continuations from running
                // inline inside whichever call completes the event.
                _scanStopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            var scanningFilterPolicy = UsingWhitelist ? CpdConsts.Scan.FilterPolicyWithWhiteList : CpdConsts.Scan.FilterPolicy;
            // Reset on every start, including resumes; PauseScanningAsync passes this value on as
            // its own stop reason.
            LastScanStopReason = ScanStopReason.None;

            // Duration counts 10 ms units, so a 5000 ms timeout gives 500 and a non-positive one
            // gives 0. Convert.ToUInt16 rounds the quotient and throws OverflowException above
            // 65535, which is any timeout over 655.35 s. Duplicate filtering follows the Once
            // flag, and the found, timeout and stop callbacks are bound here.
            DiscoverConfig config = new DiscoverConfig()
            {
                Enable = true,
                FilterDuplicates = _scanParmOnce ? LeExtendedFilterDuplicates.Enabled : LeExtendedFilterDuplicates.Disabled,

                // Duration must be from 0.01 seconds (1 = 0x0001) to 655.35 seconds (65535 = 0xFFFF)
                Duration = Convert.ToUInt16(_scanTimeout.TotalMilliseconds > 0 ? _scanTimeout.TotalMilliseconds / 10 : 0),
                Period = 0,  // continuous

                OwnAddressType = _extenderHost.OwnAddressType,
                ScanningFilterPolicy = scanningFilterPolicy,
                Phy1M = _scanPhy1M,

                EventFilter = CpdConsts.Scan.AdvertingEventTypeFilters,
                OnDeviceFoundCallback = FireOnScanDeviceFoundAsync,
                OnDiscoverTimeout = FireOnScanTimeout,
                OnDiscoverStop = (CancellationToken cancelToken) =>
                {
                    // A discovery end raised by the extender is reported to the current status as
                    // Timeout, and clearing the status keeps the later stop path from notifying it
                    // a second time.
                    _currentScanStatus?.ScanStopped(ScanStopReason.Timeout);
                    _currentScanStatus = null;
                    return Task.CompletedTask;
                }
            };

            // For active scans while IRK is in use, an own address type at or below Random is
            // moved two enum values up.
            if (_scanPhy1M.ScanType == LeExtendedScanTypes.Active &&
                _cpDeviceEx.IsUsingIrk &&
                config.OwnAddressType <= OwnAddressType.Random)
            {
                   config.OwnAddressType += 2;
            }

            // scan
            try
            {
                // Any extender failure is wrapped in CPDException; the scan is then not marked
                // running and no status is returned, although the stop event stays created.
                await _extender.DiscoverAsync(config, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new CPDException(ex, "Scan error: {0}", ex.Message);
            }

            // The start time is taken only after the extender call returns, and it is the base for
            // the pause arithmetic.
            _scanStartTime = DateTime.Now;
            IsScanning = true;
            return _currentScanStatus = new ScanStatus((ICPDevice)_cpDeviceEx);
        }

        private async Task<bool> FireOnScanDeviceFoundAsync(LeExtendedAdvertisingReport report, CancellationToken cancellationToken)
        {
            if (_scanStopped != null)
            {
                // The handler is copied once so a concurrent Dispose that clears the property
                // cannot cause a null call; with no handler, or no stop event, the result is
                // false.
                var fireEvent = OnScanDeviceFound;
                if (fireEvent != null)
                {
                    return await fireEvent.Invoke(report, cancellationToken).ConfigureAwait(false);
                }
            }
            return false;
        }

        private async Task FireOnScanTimeout(CancellationToken cancellationToken)
        {
            if (OnScanTimeout != null)
            {
                await OnScanTimeout.Invoke(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task StopScanningInternalAsync(bool scanStopFinal, ScanStopReason stopReason, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Nothing happens when no scan is running or after Dispose, so a repeated stop is
            // harmless.
            if (!IsScanning || _disposed)
                return;

            LastScanStopReason = stopReason;

            // For NoahLinkDisconnected the controller stop call is skipped; for other reasons its
            // errors are ignored so the host and status cleanup still run.
            if (stopReason != ScanStopReason.NoahLinkDisconnected)
            {
                try
                {
                    await _extender.StopDiscoverAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // allow stop procedures to continue even if the controller can't stop scanning
                }
            }

            try
            {
                // IsScanning is cleared only when AfterScanAsync succeeds; if it throws, the flag
                // stays true and a later stop repeats the whole sequence.
                await _extenderHost.AfterScanAsync(scanStopFinal, cancellationToken).ConfigureAwait(false);
                IsScanning = false;
            }
            catch
            {
                // allow stop procedures to continue even during errors
            }

            // The status is notified with the given reason even when the steps above failed.
            _currentScanStatus?.ScanStopped(stopReason);
            _currentScanStatus = null;
        }

        private static void ValidateScanTimeout(TimeSpan timeout)
        {
            // The cast truncates, so a timeout of -0.4 ms becomes 0 and passes.
            if (timeout != CpdConsts.WaitIndefinitely && (long)timeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException("timeout", timeout, "timeout must be positive");
            }
        }

        public void Dispose()
        {
            // The flag is set first so later starts return Error and stops do nothing; then any
            // WaitForScanAsync waiter is released and both callbacks are dropped.
            if (!_disposed)
            {
                _disposed = true;
                _currentScanStatus = null;
                FreeScanStopEvent();
                OnScanDeviceFound = null;
                OnScanTimeout = null;
            }
        }
    }
}
