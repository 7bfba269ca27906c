using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Syvonor.Communication.Base.GAP;
using Syvonor.Core;
using Syvonor.Domain;
using Syvonor.GAP.Domain;

namespace Syvonor.GAP
{
    /// <summary>
    /// Config object used in calls to <see cref="IGapLayer.DiscoverBleAsync(DiscoverConfig,System.Threading.CancellationToken)" />.
    /// Defines a scanning operation that will last until the first of the following timers
    /// expires:
    /// <list type="bullet">
    /// <item>
    /// <term><see cref="GapExtendedScanParameters.ScanDuration"/></term>
    /// </item>
    /// <item>
    /// <term><see cref="DurationType.Timeout"/></term>
    /// </item>
    /// <item>
    /// <term><see cref="DurationType.Period"/> (unless <see cref="GapExtendedScanParameters.ScanDuration"/> is zero)</term>
    /// </item>
    /// </list>
    ///
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DiscoverConfig : GapExtendedScanParameters
    {
        /// <summary>
        /// Which advertising event types are reported.
        /// </summary>
        public AdvertingEventTypeFilters EventFilter { get; set; }

        /// <summary>
        /// Filter results to a specific set of advertisers.
        /// When set to <c>null</c> or empty, this restriction is not applied.
        /// </summary>
        public Address[] Advertisers { get; set; }

        /// <summary>
        /// Event, invoked for each reported device. Return true to stop the discovery.
        /// </summary>
        public DiscoverCallback OnDeviceFoundCallback { get; set; }

        /// <summary>
        /// Called when the scan ends by timeout.
        /// </summary>
        public Func<CancellationToken, System.Threading.Tasks.Task> OnDiscoverTimeout { get; set; }
        /// <summary>
        /// Called when the scan stops.
        /// </summary>
        public Func<CancellationToken, System.Threading.Tasks.Task> OnDiscoverStop { get; set; }


        public override string ToString()
        {
            return ToString(nameof(DiscoverConfig));
        }

        public string ToString(string header)
        {
            return ApiLoggingHelpers.DumpParms(header,
                nameof(GapExtendedScanParameters), base.ToString(),
                nameof(EventFilter), EventFilter,
                nameof(Advertisers), 
                    Advertisers == null ? "<none>" : string.Join(", ", Advertisers.ToList().ConvertAll(a => a.AddressBytesAsString())),
                "Callback", OnDeviceFoundCallback == null ? "<none>" : "yes");
        }
    }
}
