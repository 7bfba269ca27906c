/*
 * Async callback signatures for channel events: an incoming connection request, newly available
 * send credits and received data, each taking its event arguments and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Syvonor.CPD.Device.COC
{
    public delegate Task CoCConnectionRequestDelegate(CoCConnectionRequestArgs connectionRequestArgs, CancellationToken cancellationToken);

    public delegate Task CoCCreditsAvailableDelegate(CoCCreditsAvailableArgs creditsArgs, CancellationToken cancellationToken);

    public delegate Task CoCDataReceivedDelegate(CoCDataReceivedEventArgs receivedEventArgs, CancellationToken cancellationToken);
}
