/*
 * Declares the LE credit-based signalling side: outgoing channel requests return an
 * IConnectionOrientedChannel, incoming ones arrive through OnCreateChannelRequest, and channels
 * are activated or removed afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IL2CapSignallingController : IController, IDisposable
    {
        ConnectionOrientedChannelSettings Settings { get; set; }

        event AsyncEventHandler<DynamicChannelCreateRequestEventArgs> OnCreateChannelRequest;

        /// <summary>
        /// The two overloads differ only in taking the PSM as StandardPsm or as ushort.
        /// </summary>
        Task<IConnectionOrientedChannel> SendLeCreditBasedConnectionRequestAsync(StandardPsm lePsm, ushort sourceCid,
            ushort maxSduSize, ushort maxPduSize, ushort initialCredits, TimeSpan connectTimeout, CancellationToken cancellationToken);
        Task<IConnectionOrientedChannel> SendLeCreditBasedConnectionRequestAsync(ushort lePsm, ushort sourceCid,
            ushort maxSduSize, ushort maxPduSize, ushort initialCredits, TimeSpan connectTimeout, CancellationToken cancellationToken);

        Task ActivateChannelAsync(IConnectionOrientedChannel channel, CancellationToken cancellationToken);

        void RemoveChannel(ushort destinationCid);
    }
}
