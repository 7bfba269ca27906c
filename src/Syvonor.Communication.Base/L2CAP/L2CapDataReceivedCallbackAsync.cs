/*
 * Async handler for received L2CAP data, taking a sender, args and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.L2CAP
{
    public delegate Task L2CapDataReceivedCallbackAsync(object sender, L2CapDataReceivedArgs args,
        CancellationToken cancellationToken);
}
