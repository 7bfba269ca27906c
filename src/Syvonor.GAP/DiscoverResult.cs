/*
 * Holds the result of a BLE discovery: the advertising reports that were collected and whether the
 * scan ended by timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Domain;

namespace Syvonor.GAP
{
    /// <summary>
    /// Result returned by <see cref="IGapLayer.DiscoverBleAsync(DiscoverConfig, System.Threading.CancellationToken)"/>
    /// call.
    /// </summary>
    public class DiscoverResult
    {
        public bool ScanTimeout { get; }

        public IReadOnlyCollection<LeExtendedAdvertisingReport> BleReports { get; }

        /// <summary>
        /// True when at least one report was collected.
        /// </summary>
        public bool Any => BleReports.Any();

        public DiscoverResult(IEnumerable<LeExtendedAdvertisingReport> reports, bool scanTimeout)
        {
            if (reports == null)
                throw new ArgumentNullException(nameof(reports));
            
            // The reports are copied into a new list here, so later changes to the source sequence
            // do not show up in the result; a null sequence throws.
            BleReports = reports.ToList();
            ScanTimeout = scanTimeout;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            var results = string.Join(", ", BleReports);
            return $"Timeout: {ScanTimeout}, reports: {results}";
        }
    }
}
