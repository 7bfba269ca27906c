/*
 * Defines one link to a peer as the rest of the stack sees it. It takes the handle, addresses and
 * state from IConnectionInfo and disposal from IDisposable. On top of that it adds our address,
 * the parameters, the priority, GATT access and six asynchronous events. Per-protocol controllers
 * are looked up by type through GetController. Disconnecting and raising the disconnect and L2CAP
 * signalling events are async methods that each take a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.GATT;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// One link to a peer, identified by its connection handle, with its controllers and events.
    /// </summary>
    public interface IConnection : IConnectionInfo, IDisposable
    {
        event AsyncEventHandler<OnL2CapSignallingEventArgs> OnL2CapSignalling;
        event AsyncEventHandler<OnDisconnectEventArgs> OnDisconnect;
        event AsyncEventHandler<ConnectionUpdatedEventArgs> OnConnectionParametersUpdated;
        event AsyncEventHandler<MtuSizeChangedEventArgs> OnMtuSizeChange;
        event AsyncEventHandler<SecurityRequestEventArgs> OnSecurityRequest;
        event AsyncEventHandler<SmpErrorEventArgs> OnSmpError;

        Address OurAddress { get; }
        ConnectionParameters Parameters { get; }
        bool ThrottleEvents { get; set; }
        IGattController Gatt { get; }
        bool IsHighPriority { get; }
        ConnectionPriority ConnectionPriority { get; }
        bool IsConnected { get; }

        T GetController<T>() where T : IController;

        Task<DisconnectionResponse> DisconnectAsync(HciErrorCode reason, bool waitForDisconnect, CancellationToken cancellationToken);

        Task FireOnDisconnectAsync(HciErrorCode reason, string reasonText, CancellationToken cancellationToken);

        /// <summary>
        /// The event arguments go in and an object of the same type comes back, so a caller gets
        /// the arguments back once the call completes.
        /// </summary>
        Task<OnL2CapSignallingEventArgs> FireOnL2CapSignallingUpdateConnectionAsync(OnL2CapSignallingEventArgs eventArgs, CancellationToken cancellationToken);

        void ClearOnDisconnect();
    }
}
