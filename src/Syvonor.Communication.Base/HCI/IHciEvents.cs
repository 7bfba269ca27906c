/*
 * Declares the source of asynchronous HCI events for a controller: connection lifecycle,
 * advertising reports, hardware errors and buffer overflow, data length and encryption changes,
 * scan timeouts and remote parameter requests each arrive as an AsyncEventHandler event, so
 * subscribers return tasks. It is IDisposable and offers ClearAll besides the events.
 */
using System;
using Syvonor.Communication.Base.HCI.Events;

namespace Syvonor.Communication.Base.HCI
{
    public interface IHciEvents : IDisposable
    {
        void ClearAll();

        event AsyncEventHandler<DisconnectEventArgs> OnDisconnect;

        event AsyncEventHandler<ConnectionUpdateEventArgs> OnConnectionUpdate;

        event AsyncEventHandler<ExtendedAdvertisingReportEventArgs> OnReceivingExtendedAdvertisingReports;

        event AsyncEventHandler<HardwareErrorEventArgs> OnHardwareError;

        event AsyncEventHandler<DataBufferOverflowEventArgs> OnDataBufferOverflow;

        event AsyncEventHandler<DataEchoEventArgs> OnDataEcho;

        event AsyncEventHandler<LeDataLengthChangeEventArgs> OnLeDataLengthChange;

        event AsyncEventHandler<EncryptionChangedEventArgs> OnEncryptionChanged;
        event AsyncEventHandler<EncryptionKeyRefreshCompleteEventArgs> OnEncryptionKeyRefreshComplete;
        event AsyncEventHandler<AuthenticatedPayloadTimeoutExpiredEventArgs> OnAuthenticatedPayloadTimeoutExpired;


        event AsyncEventHandler<ScanTimeoutEventArgs> OnScanTimeout;

        event AsyncEventHandler<RemoteConnectionParameterRequestEventArgs> OnRemoteConnectionParameterRequest;
    }
}
