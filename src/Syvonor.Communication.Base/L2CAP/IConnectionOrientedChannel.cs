/*
 * Declares a credit-based connection-oriented channel: callers send with SendAsync, grant receive
 * credits with AddReceiverCreditsAsync, and learn of incoming data, extra credits and
 * disconnection through async events. Source and Destination carry each end's channel data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IConnectionOrientedChannel : IDisposable
    {
        event AsyncEventHandler<DynamicChannelAdditionalCreditsEventArgs> OnAdditionalCredits;
        event AsyncEventHandler<DynamicChannelDataReceivedEventArgs> OnDataReceived;
        event AsyncEventHandler<ConnectionOrientedChannelDisconnectEventArgs> OnDisconnected;

        DynamicChannelData Source { get; }
        DynamicChannelData Destination { get; }

        Task SendAsync(byte[] data, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DisconnectAsync(TimeSpan? timeout= default, CancellationToken cancellationToken = default);

        Task AddReceiverCreditsAsync(ushort deltaCredits, CancellationToken cancellationToken);
    }
}
