/*
 * Runs one BLE discovery at a time on top of the HCI layer, and forwards peer connection parameter
 * requests to a ConnectionParameterUpdateHandler. DiscoverAsync records the config, resets the
 * report list and subscribes to advertising reports before it enables the scan. Each incoming
 * report is then filtered by event kind and advertiser, stored, and passed to the config's
 * callback. A discovery ends through EndDiscover, which is called from StopDiscoverAsync, the scan
 * time-out handler, a callback asking to stop, a failed start, or Dispose. All of them share
 * _discoverLock, which guards _discoverConfig, _reports and _scanTimeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LeScan;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.GAP.Domain;
using Syvonor.HCI;
using Syvonor.Logging;

namespace Syvonor.GAP
{
    /// <summary>
    /// Discovery over the HCI layer, and the answer to a peer's connection parameter request
    /// through ConnectionParameterUpdateHandler. One discovery runs at a time. Its reports are kept
    /// until StopDiscoverAsync returns them, also when the scan ended by time-out or because the
    /// callback asked to stop.
    /// </summary>
    public class GapLayer : IGapLayer, IDisposable
    {
        private static ILogger Logger => LogManager.GetLogger<GapLayer>();

        private readonly IHciLayer _hciLayer;
        private readonly IHciEvents _hciEvents;
        private readonly ConnectionParameterUpdateHandler _connectionParameterUpdateHandler;
        private readonly object _discoverLock = new object();
        /// <summary>
        /// Set while a discovery takes reports; null once it ended.
        /// </summary>
        private DiscoverConfig _discoverConfig;
        /// <summary>
        /// Reports of the current or last discovery. The list is replaced rather than cleared,
        /// because StopDiscoverAsync hands the old list to its DiscoverResult.
        /// </summary>
        private List<LeExtendedAdvertisingReport> _reports = new List<LeExtendedAdvertisingReport>();
        /// <summary>
        /// Set by the time-out handler and returned in the DiscoverResult. The next DiscoverAsync
        /// or StopDiscoverAsync resets it.
        /// </summary>
        private bool _scanTimeout;
        private bool _disposed;

        public GapLayer(IHciLayer hciLayer, IHciEvents hciEvents, NibelungOptions options)
        {
            _hciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
            _hciEvents = hciEvents ?? throw new ArgumentNullException(nameof(hciEvents));
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            // The Always-Reject mode covers the link layer's request as it covers the L2CAP one.
            _connectionParameterUpdateHandler = new ConnectionParameterUpdateHandler(hciLayer,
                options.L2CapSignallingMode == L2CapSignallingMode.AlwaysReject);
            // These two events stay subscribed until Dispose, whereas the report event is
            // subscribed only for each discovery.
            _hciEvents.OnRemoteConnectionParameterRequest += HciEventsOnRemoteConnectionParameterRequestAsync;
            _hciEvents.OnScanTimeout += HciEventsOnScanTimeoutAsync;
            Logger.Debug("Instantiating {0}()", GetType().Name);
        }

        /// <summary>
        /// The report event is subscribed only while discovering: without a subscriber the event
        /// manager does not parse reports at all.
        /// </summary>
        public async Task DiscoverAsync(DiscoverConfig discoverConfig, CancellationToken cancellationToken)
        {
            if (discoverConfig == null)
                throw new ArgumentNullException(nameof(discoverConfig));
            Logger.LogApiCall("DiscoverAsync({0})", discoverConfig);

            // Checking and setting _discoverConfig under one lock means only one of two concurrent
            // calls starts; the other throws GapException. Reports not yet collected from an
            // earlier discovery are dropped here.
            lock (_discoverLock)
            {
                if (_discoverConfig != null)
                    throw new GapException("A discovery is already running");
                _discoverConfig = discoverConfig;
                _reports = new List<LeExtendedAdvertisingReport>();
                _scanTimeout = false;
                // Subscribing before the enable command is sent means reports that arrive right
                // after it are not missed.
                _hciEvents.OnReceivingExtendedAdvertisingReports += HciEventsOnExtendedAdvertisingReportsAsync;
            }

            try
            {
                VerifySuccess(await _hciLayer.LeSetExtendedScanParametersAsync(discoverConfig, cancellationToken).ConfigureAwait(false));
                VerifySuccess(await _hciLayer.LeSetExtendedScanEnableAsync(discoverConfig.Enable, discoverConfig.FilterDuplicates,
                    discoverConfig.Duration, discoverConfig.Period, cancellationToken).ConfigureAwait(false));
            }
            catch
            {
                // A failed or cancelled start ends only this discovery, and only if it is still
                // the running one. This unsubscribes the handler so that a new DiscoverAsync can
                // start; the exception is then rethrown.
                EndDiscover(discoverConfig);
                throw;
            }
        }

        /// <summary>
        /// Scanning is disabled only while the HCI layer still scans; after a time-out this just
        /// returns the collected reports.
        /// </summary>
        public async Task<DiscoverResult> StopDiscoverAsync(CancellationToken cancellationToken)
        {
            Logger.LogApiCall("StopDiscoverAsync()");
            // Ending first means no report is added while the result is taken. If a time-out or
            // the callback already ended the discovery, this call does nothing.
            EndDiscover(null);

            DiscoverResult result;
            lock (_discoverLock)
            {
                // The result takes the current list and a new list replaces it, so a second
                // StopDiscoverAsync returns no reports and a false time-out flag.
                result = new DiscoverResult(_reports, _scanTimeout);
                _reports = new List<LeExtendedAdvertisingReport>();
                _scanTimeout = false;
            }

            // The disable command is awaited outside the lock. A failed status surfaces here as
            // GapException from VerifySuccess.
            if (_hciLayer.ScanIsRunning)
                await DisableScanAsync(cancellationToken).ConfigureAwait(false);

            Logger.Debug("StopDiscoverAsync() returns {0}", result);
            return result;
        }

        /// <summary>
        /// Ends the given discovery, or any when config is null. Returns false when it had already
        /// ended.
        /// </summary>
        private bool EndDiscover(DiscoverConfig config)
        {
            lock (_discoverLock)
            {
                // A non-null config that differs from the running one leaves the running discovery
                // alone, so a late call for an earlier discovery cannot end a later one. Returning
                // false tells the callback path that someone else already ended the discovery.
                if (_discoverConfig == null || (config != null && _discoverConfig != config))
                    return false;
                _discoverConfig = null;
                // Unsubscribing inside the same lock keeps the subscription in step with
                // _discoverConfig for the next DiscoverAsync.
                _hciEvents.OnReceivingExtendedAdvertisingReports -= HciEventsOnExtendedAdvertisingReportsAsync;
                return true;
            }
        }

        private async Task DisableScanAsync(CancellationToken cancellationToken)
        {
            // Zero duration and period. With scanning disabled, the controller ignores the filter
            // and timing values.
            VerifySuccess(await _hciLayer.LeSetExtendedScanEnableAsync(false, LeExtendedFilterDuplicates.Disabled, 0, 0,
                cancellationToken).ConfigureAwait(false));
        }

        private static void VerifySuccess(HciStatusResponse response)
        {
            // Any status other than success becomes a GapException that names the command and its
            // status message.
            if (!response.IsSuccess)
                throw new GapException("{0} failed: {1}", response.Command, response.StatusMessage);
        }

        /// <summary>
        /// A report passes when its kind is in EventFilter and, if Advertisers lists any, its
        /// address is listed.
        /// </summary>
        private static bool IsReported(DiscoverConfig config, LeExtendedAdvertisingReport report)
        {
            // This is a flags AND. For example, EventFilter = ConnectableScannableUndirected |
            // ConnectableUndirected (0b11) passes a connectable scannable undirected report (0b1)
            // but drops a scannable-only undirected one (0b100).
            if ((config.EventFilter & GetEventTypeFilter(report)) == 0)
                return false;
            // A null or empty Advertisers list accepts every address.
            return config.Advertisers == null || config.Advertisers.Length == 0 || config.Advertisers.Contains(report.Address);
        }

        private static AdvertingEventTypeFilters GetEventTypeFilter(LeExtendedAdvertisingReport report)
        {
            if (report.IsDirect)
            {
                // A connectable directed report maps to ConnectableDirected whatever its scannable
                // bit is.
                if (report.IsConnectable)
                    return AdvertingEventTypeFilters.ConnectableDirected;
                return report.IsScannable ? AdvertingEventTypeFilters.ScannableDirected : AdvertingEventTypeFilters.NonConnectableDirected;
            }
            if (report.IsConnectable)
                return report.IsScannable ? AdvertingEventTypeFilters.ConnectableScannableUndirected : AdvertingEventTypeFilters.ConnectableUndirected;
            return report.IsScannable ? AdvertingEventTypeFilters.ScannableUndirected : AdvertingEventTypeFilters.NonConnectableUndirected;
        }

        #region Event Handlers

        private async Task HciEventsOnExtendedAdvertisingReportsAsync(object sender, ExtendedAdvertisingReportEventArgs e, CancellationToken cancellationToken)
        {
            foreach (var report in e.Reports)
            {
                DiscoverConfig config;
                // The config is read under the lock for each report. Once the discovery ends, the
                // rest of the batch is dropped and nothing reaches a later discovery's list.
                lock (_discoverLock)
                {
                    config = _discoverConfig;
                    if (config == null)
                        return;
                    if (!IsReported(config, report))
                        continue;
                    // The report is stored before the callback runs, so a report that makes the
                    // callback stop the discovery is still in the result.
                    _reports.Add(report);
                }

                // The callback is awaited outside the lock, so it can call StopDiscoverAsync
                // without blocking on _discoverLock. Reports are handed over one at a time, in
                // batch order.
                if (config.OnDeviceFoundCallback != null
                    && await config.OnDeviceFoundCallback(report, cancellationToken).ConfigureAwait(false))
                {
                    // This handler runs on the reader's path, which must stay free to read the
                    // answer to the disable command, so the stop runs on its own task.
                    if (EndDiscover(config))
                        Task.Run(async () => await StopAfterCallbackAsync(config, cancellationToken).ConfigureAwait(false));
                    // Once the callback asks to stop, the remaining reports of the batch are not
                    // looked at.
                    return;
                }
            }
        }

        private async Task StopAfterCallbackAsync(DiscoverConfig config, CancellationToken cancellationToken)
        {
            // This runs on a task nobody awaits, so every failure is caught and logged here.
            // OnDiscoverStop runs only if the disable command succeeded.
            try
            {
                Logger.Debug("Discovery stopped by its callback");
                await DisableScanAsync(cancellationToken).ConfigureAwait(false);
                if (config.OnDiscoverStop != null)
                    await config.OnDiscoverStop(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception stopping the discovery ({0})", ex.Message);
            }
        }

        private async Task HciEventsOnScanTimeoutAsync(object sender, ScanTimeoutEventArgs e, CancellationToken cancellationToken)
        {
            DiscoverConfig config;
            lock (_discoverLock)
            {
                config = _discoverConfig;
                if (config == null)
                    return;
                // The flag is set while the config is still current, so the StopDiscoverAsync that
                // follows reports the time-out.
                _scanTimeout = true;
            }
            // The controller has already stopped scanning, so only the subscription is dropped and
            // no disable command is sent.
            EndDiscover(config);
            Logger.Debug("Discovery ended by scan time-out");

            // The time-out callback runs first, then the common stop callback, both awaited on the
            // event path. Exceptions from either are not caught here.
            if (config.OnDiscoverTimeout != null)
                await config.OnDiscoverTimeout(cancellationToken).ConfigureAwait(false);
            if (config.OnDiscoverStop != null)
                await config.OnDiscoverStop(cancellationToken).ConfigureAwait(false);
        }

        private Task HciEventsOnRemoteConnectionParameterRequestAsync(object sender, RemoteConnectionParameterRequestEventArgs e, CancellationToken cancellationToken)
        {
            // The request is forwarded unchanged; the handler's answer follows the Always-Reject
            // flag given to it in the constructor.
            return _connectionParameterUpdateHandler.ConnectionParameterUpdateAsync(e, cancellationToken);
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // Runs only once. It ends any running discovery and drops every event subscription
            // this object made, without sending a disable command.
            if (disposing && !_disposed)
            {
                _disposed = true;
                EndDiscover(null);
                _hciEvents.OnRemoteConnectionParameterRequest -= HciEventsOnRemoteConnectionParameterRequestAsync;
                _hciEvents.OnScanTimeout -= HciEventsOnScanTimeoutAsync;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
