/*
 * Raises host-side notifications for controller events (disconnects, connection and data length
 * updates, extended advertising reports, hardware errors, buffer overflows, data echo, encryption
 * changes, key refresh, payload timeouts, PHY updates, scan timeouts and remote connection
 * parameter requests) as async events. Each On...Async method forwards to
 * EventHelpers.InvokeUserEventAsync with this instance as sender, the event's name, its current
 * delegate, an argument factory or object, an invoke mode and the cancellation token. The events
 * are the only state; ClearAll and Dispose detach subscribers, and the raising methods do not
 * depend on one another's order.
 */
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable 1591
namespace Syvonor.HCI.Manager.Event
{
    public class HciEvents : IHciEvents, IDisposable, IHciEventSender
    {
        public event AsyncEventHandler<DisconnectEventArgs> OnDisconnect;
        public event AsyncEventHandler<ConnectionUpdateEventArgs> OnConnectionUpdate;
        public event AsyncEventHandler<ExtendedAdvertisingReportEventArgs> OnReceivingExtendedAdvertisingReports;
        public event AsyncEventHandler<HardwareErrorEventArgs> OnHardwareError;
        public event AsyncEventHandler<DataBufferOverflowEventArgs> OnDataBufferOverflow;
        public event AsyncEventHandler<DataEchoEventArgs> OnDataEcho;
        public event AsyncEventHandler<LeDataLengthChangeEventArgs> OnLeDataLengthChange;
        public event AsyncEventHandler<EncryptionChangedEventArgs> OnEncryptionChanged;
        public event AsyncEventHandler<EncryptionKeyRefreshCompleteEventArgs> OnEncryptionKeyRefreshComplete;
        public event AsyncEventHandler<AuthenticatedPayloadTimeoutExpiredEventArgs> OnAuthenticatedPayloadTimeoutExpired;
        public event AsyncEventHandler<LePhyUpdateCompleteEventArgs> OnLePhyUpdateComplete;
        public event AsyncEventHandler<ScanTimeoutEventArgs> OnScanTimeout;
        public event AsyncEventHandler<RemoteConnectionParameterRequestEventArgs> OnRemoteConnectionParameterRequest; 

        /// <summary>
        /// Mode passed for encryption change, key refresh complete and remote connection parameter
        /// request; changing this constant changes all three at once.
        /// </summary>
        private const InvokeMethodAsync FastUserHandlerInvokeMethod = InvokeMethodAsync.FireAndForget;
        /// <summary>
        /// Mode passed by every other raising method in this class.
        /// </summary>
        private const InvokeMethodAsync UserHandlerInvokeMethod = InvokeMethodAsync.AwaitReturn;

        /// <summary>
        /// Detaches subscribers from seven events only: disconnect, connection update, extended
        /// advertising reports, hardware error, data buffer overflow, data echo and LE data length
        /// change; handlers on the encryption, key refresh, payload timeout, PHY update, scan
        /// timeout and remote parameter request events stay attached. Calling it again is harmless
        /// because it only assigns null.
        /// </summary>
        public void ClearAll()
        {
            OnDisconnect = null;
            OnConnectionUpdate = null;
            OnReceivingExtendedAdvertisingReports = null;
            OnHardwareError = null;
            OnDataBufferOverflow = null;
            OnDataEcho = null;
            OnLeDataLengthChange = null;
        }

        /// <summary>
        /// This only returns true if there is a the subscription is fired for every report received. 
        /// Otherwise the platform controller app will subscribe the the event and then receive a ton of 
        /// unwanted unfiltered reports - so it only does echo enable/disable when the event
        /// receives this kind of subscription.
        /// </summary>
        public bool OnExtendedAdvertisingReportsReceivedEventEnabled => OnReceivingExtendedAdvertisingReports != null;

        public async Task OnDisconnectReceivedAsync(ConnectionHandle connectionHandle, HciErrorCode reason, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            // The event field is read once here and that delegate is passed in, so handlers added
            // later miss this call; the arguments are handed over as a lambda capturing the
            // parameters, not as a built object.
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnDisconnect), OnDisconnect,
                () => new DisconnectEventArgs(connectionHandle, reason, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Non-virtual, like the disconnect, scan timeout and remote parameter methods, so
        /// subclasses cannot override it; the three ushort values reach ConnectionUpdateEventArgs
        /// unchanged and in the same order.
        /// </summary>
        public async Task OnConnectionUpdateReceivedAsync(ConnectionHandle connectionHandle, ushort conInterval, ushort conLatency, ushort supervisionTimeout, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnConnectionUpdate), OnConnectionUpdate,
                () => new ConnectionUpdateEventArgs(connectionHandle, conInterval, conLatency, supervisionTimeout, packetInfo),
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Virtual, so a subclass can override it to change how reports reach subscribers;
        /// OnExtendedAdvertisingReportsReceivedEventEnabled tells callers whether anyone is
        /// subscribed at all.
        /// </summary>
        public virtual async Task OnExtendedAdvertisingReportsReceivedAsync(IEnumerable<LeExtendedAdvertisingReport> reports, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnReceivingExtendedAdvertisingReports), OnReceivingExtendedAdvertisingReports,
                () => new ExtendedAdvertisingReportEventArgs(reports, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task OnHardwareErrorEventReceivedAsync(byte hardwareErrorCode, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnHardwareError), OnHardwareError,
                () => new HardwareErrorEventArgs(hardwareErrorCode, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task OnDataBufferOverflowEventReceivedAsync(LinkType linkType, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnDataBufferOverflow), OnDataBufferOverflow,
                () => new DataBufferOverflowEventArgs(linkType, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The event args constructor takes the sequence number first and the data second, the
        /// reverse of this method's parameters; keep that mapping if either signature changes.
        /// </summary>
        public virtual async Task OnDataEchoEventReceivedAsync(byte[] data, long dataPacketSequenceNr, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnDataEcho), OnDataEcho,
                () => new DataEchoEventArgs(dataPacketSequenceNr, data, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// All four limits arrive as int and are passed through without any range check.
        /// </summary>
        public virtual async Task OnLeDataLengthChangeEventReceivedAsync(ConnectionHandle connectionHandle, int maxTxOctets, int maxTxTime, int maxRxOctets, int maxRxTime,
            IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnLeDataLengthChange), OnLeDataLengthChange,
                () => new LeDataLengthChangeEventArgs(connectionHandle, maxTxOctets, maxTxTime, maxRxOctets, maxRxTime, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Raised with the fast mode, unlike most events here; statusCode and encryptionStatus are
        /// both forwarded unchanged.
        /// </summary>
        public virtual async Task OnEncryptionChangedReceivedAsync(ConnectionHandle connectionHandle, HciErrorCode statusCode, EncryptionStatus encryptionStatus, IncomingPacketInfo packetInfo,
            CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnEncryptionChanged), OnEncryptionChanged,
                () => new EncryptionChangedEventArgs(connectionHandle, statusCode, encryptionStatus, packetInfo), 
                FastUserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Also raised with the fast mode.
        /// </summary>
        public virtual async Task OnEncryptionKeyRefreshCompleteReceivedAsync(ConnectionHandle connectionHandle, HciErrorCode statusCode, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnEncryptionKeyRefreshComplete), OnEncryptionKeyRefreshComplete,
                () => new EncryptionKeyRefreshCompleteEventArgs(connectionHandle, statusCode, packetInfo), 
                FastUserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }
        
        public virtual async Task OnAuthenticatedPayloadTimeoutExpiredReceivedAsync(ConnectionHandle connectionHandle, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnAuthenticatedPayloadTimeoutExpired), OnAuthenticatedPayloadTimeoutExpired,
                () => new AuthenticatedPayloadTimeoutExpiredEventArgs(connectionHandle, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Status comes before the handle here, matching LePhyUpdateCompleteEventArgs, and is an
        /// int rather than an HciErrorCode as in the encryption methods.
        /// </summary>
        public virtual async Task OnLePhyUpdateCompleteEventReceivedAsync(int status, ConnectionHandle connectionHandle, int txPhy, int rxPhy, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnLePhyUpdateComplete), OnLePhyUpdateComplete,
                () => new LePhyUpdateCompleteEventArgs(status, connectionHandle, txPhy, rxPhy, packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Subscribers receive only the packet info.
        /// </summary>
        public async Task OnScanTimeoutReceivedAsync(IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnScanTimeout), OnScanTimeout,
                () => new ScanTimeoutEventArgs(packetInfo), 
                UserHandlerInvokeMethod, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the other methods, it receives a ready-made args object and passes that same
        /// instance, not a factory, with the fast mode.
        /// </summary>
        public async Task OnRemoteConnectionParameterRequestAsync(RemoteConnectionParameterRequestEventArgs args, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this, nameof(OnRemoteConnectionParameterRequest), OnRemoteConnectionParameterRequest,
                args, FastUserHandlerInvokeMethod, cancellationToken);
        }

        /// <summary>
        /// Only the disposing path does work; called with false it releases nothing, so a derived
        /// finalizer calling Dispose(false) leaves subscribers in place.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                ClearAll();
        }

        #region IDisposable Support
        
        /// <summary>
        /// Safe to call more than once, since ClearAll only assigns null; SuppressFinalize skips
        /// any finalizer a derived type may declare.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
#pragma warning restore 1591
