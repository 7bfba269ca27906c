using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI.LeScan.Report;

namespace Syvonor.GAP
{
    /// <summary>
    /// Called for each device a discovery reports. Returning true stops the discovery.
    /// </summary>
    public delegate Task<bool> DiscoverCallback(LeExtendedAdvertisingReport report, CancellationToken cancellationToken);
}
