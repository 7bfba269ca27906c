using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// A notification or indication received from the server. An indication is confirmed at most
    /// once, by the first SignalIndicationAckAsync; Dispose drops the callback, so the arguments
    /// cannot confirm after their event is over.
    /// </summary>
    public sealed class ServerInitiatedEventArgs : EventArgs, IDisposable
    {
        private Func<CancellationToken, Task> _signalAckCallback;

        public ServerInitiatedCommand Command { get; }
        public ConnectionHandle ConnectionHandle { get; }
        public AttributeHandle AttributeHandle { get; }
        public byte[] Value { get; }
        /// <summary>
        /// Running number of server-initiated events on the connection, starting at 0.
        /// </summary>
        public long EventNumber { get; }

        public ServerInitiatedEventArgs(ServerInitiatedCommand command, ConnectionHandle connectionHandle, AttributeHandle attributeHandle,
            byte[] value, long eventNumber, Func<CancellationToken, Task> signalAckCallback)
        {
            Command = command;
            ConnectionHandle = connectionHandle;
            AttributeHandle = attributeHandle;
            Value = value ?? throw new ArgumentNullException(nameof(value));
            EventNumber = eventNumber;
            _signalAckCallback = signalAckCallback;
        }

        /// <summary>
        /// Sends the Handle Value Confirmation. Notifications have no callback, and calls after the
        /// first do nothing.
        /// </summary>
        public Task SignalIndicationAckAsync(CancellationToken cancellationToken)
        {
            var callback = Interlocked.Exchange(ref _signalAckCallback, null);
            return callback == null ? Task.CompletedTask : callback(cancellationToken);
        }

        public void Dispose()
        {
            _signalAckCallback = null;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"{Command} #{EventNumber}: Connection Handle: {ConnectionHandle}, Attribute Handle: {AttributeHandle}, Value: {Value.ToDebugHexString()}";
        }
    }
}
