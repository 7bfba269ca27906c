using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.GAP
{
    /// <summary>
    /// Called when a scan ends because its duration ran out.
    /// </summary>
    public delegate Task ScanTimeoutCallback(CancellationToken cancellationToken);
}
