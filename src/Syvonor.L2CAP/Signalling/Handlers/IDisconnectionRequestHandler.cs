/*
 * Signalling handler contract that raises OnDisconnectRequest and sends a disconnection request
 * for a source and destination channel pair, with an optional timeout and cancellation, returning
 * a bool.
 */
using Syvonor.Communication.Base;
using Syvonor.Core.Domain;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public interface IDisconnectionRequestHandler : IL2CapSignallingHandler
    {
        #region Events

        event AsyncEventHandler<OnDisconnectRequestEventArgs> OnDisconnectRequest;

        #endregion

        #region Methods

        Task<bool> SendDisconnectionRequestAsync(ConnectionHandle connectionHandle, ushort sourceCid, ushort destinationCid, TimeSpan? timeout, CancellationToken cancellationToken);

        #endregion
    }
}
