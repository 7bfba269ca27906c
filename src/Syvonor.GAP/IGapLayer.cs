using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.GAP
{
    /// <summary>
    /// Host side of GAP that is not bound to a connection: discovery of advertising devices.
    /// </summary>
    public interface IGapLayer
    {
        /// <summary>
        /// Sets the scan parameters and starts scanning; returns once the controller scans. Reports
        /// that pass the config's filters are collected and passed to its callback.
        /// </summary>
        Task DiscoverAsync(DiscoverConfig discoverConfig, CancellationToken cancellationToken);

        /// <summary>
        /// Stops a running scan and returns what the discovery collected.
        /// </summary>
        Task<DiscoverResult> StopDiscoverAsync(CancellationToken cancellationToken);
    }
}
