/*
 * Represents one L2CAP channel that sends outgoing data through the L2CAP layer under its own
 * channel id and passes incoming data to a user-set async callback. Send and SendAsync reject null
 * data, log it at debug level, and then hand it to the layer together with the acknowledgement
 * event, the ownership flag and the optional PDU size. DataReceivedAsync copies the payload from
 * startIndex onward and passes it to InvokeUserCallbackAsync, which logs any exception the
 * callback throws and does not rethrow it. Unsubscribe removes the channel from the layer unless
 * the channel is fixed. Dispose clears the callback, so data received afterwards is dropped.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.L2CAP
{
    public class L2CapChannel : IL2CapChannel, IDisposable
    {
        private readonly IL2CapLayer _l2CapLayer;

        private bool _disposed;

        private L2CapDataReceivedCallbackAsync _onDataReceivedCallback;

        #region Logging
        /// <summary>
        /// The logger is fetched from LogManager on every access instead of being kept in a field.
        /// </summary>
        private static ILogger Logger
        {
            get => LogManager.GetLogger<L2CapChannel>();
        }
        #endregion

        public ushort ChannelId { get; }

        public bool IncomingChannel { get; }

        public ushort MaxSduSize { get; protected set; }

        public ushort MaxPduSize { get; protected set; }

        public L2CapDataReceivedCallbackAsync OnDataReceivedCallback
        {
            get => _onDataReceivedCallback;
            set
            {
                Logger.Debug($"OnDataReceivedCallback(ChannelId: {ChannelId}) set to {(value == null ? "null" : "handler")}");
                _onDataReceivedCallback = value;
            }
        }

        public L2CapChannel(ushort channelId, IL2CapLayer l2CapLayer, bool incomingChannel, string name = null)
        {
            _l2CapLayer = l2CapLayer ?? throw new ArgumentNullException(nameof(l2CapLayer));

            ChannelId = channelId;
            IncomingChannel = incomingChannel;

            // Both limits start at 255, and subclasses can change them through the protected
            // setters.
            MaxSduSize = 255;
            MaxPduSize = 255;

            var namePostfix = string.IsNullOrEmpty(name) ? string.Empty : " / " + name;
            Logger.Debug($"Creating L2CAP Channel with ChannelId {ChannelId}{namePostfix}");
        }

        /// <summary>
        /// customPduSize is passed on unchanged, including its default of -1, so the layer decides
        /// what that value means.
        /// </summary>
        public virtual void Send(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // The IsDebugEnabled check avoids building the hex dump of the data when debug logging
            // is off.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Send(Connection Handle: {0}, ChannelId: {1}, Data: {2}, Ack: {3})", connectionHandle, ChannelId, data.ToDebugHexString(), signalSendAckIl2CapEvent != null ? "Yes" : "No");
            }
            _l2CapLayer.SendData(connectionHandle, ChannelId, data, signalSendAckIl2CapEvent, ownsEvent, customPduSize);
        }

        public virtual async Task SendAsync(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1, CancellationToken cancellationToken = default)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SendAsync(Connection Handle: {0}, ChannelId: {1}, Data: {2}, Ack: {3})", connectionHandle, ChannelId, data.ToDebugHexString(), signalSendAckIl2CapEvent != null ? "Yes" : "No");
            }
            await _l2CapLayer.SendDataAsync(connectionHandle, ChannelId, data, signalSendAckIl2CapEvent, ownsEvent, customPduSize).ConfigureAwait(continueOnCapturedContext: false);
        }

        public virtual void Unsubscribe()
        {
            // A fixed channel is rejected before the layer is changed, and the error is logged as
            // well as thrown.
            if (_l2CapLayer.IsFixedChannel(ChannelId))
            {
                Logger.Error($"Cannot unsubscribe fixed channel {ChannelId}");
                throw new InvalidOperationException($"Cannot unsubscribe fixed channel {ChannelId}");
            }
            _l2CapLayer.RemoveSubscription(ChannelId, this);
        }

        public virtual async Task DataReceivedAsync(byte[] data, int longestFragment, ConnectionHandle connectionHandle, long dataPacketSequenceNo, int startIndex, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                // Only bytes from startIndex onward are logged, matching the part that is
                // delivered.
                Logger.Debug($"Data received. Channel {ChannelId} : {data.Skip(startIndex).ToHexString(false)}");
            }
            // When no callback is set, the data is dropped without being copied.
            if (_onDataReceivedCallback != null)
            {
                // For example, 10 bytes of data with startIndex 4 give a new 6-byte array holding
                // indexes 4 to 9. The callback therefore gets its own array, separate from the
                // caller's buffer.
                int dataLength = data.Length - startIndex;
                var dataCopy = new byte[dataLength];
                Array.Copy(data, startIndex, dataCopy, 0, dataLength);
                var dataReceivedArgs = new L2CapDataReceivedArgs(connectionHandle, ChannelId, dataPacketSequenceNo, dataCopy, longestFragment);
                await InvokeUserCallbackAsync(dataReceivedArgs, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        private async Task InvokeUserCallbackAsync(L2CapDataReceivedArgs args, CancellationToken cancellationToken)
        {
            try
            {
                // The field is read again here, so a callback cleared through the setter or
                // Dispose on another thread since the earlier check is skipped instead of invoked.
                if (_onDataReceivedCallback != null)
                {
                    await _onDataReceivedCallback.Invoke(this, args, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception e)
            {
                // swallow all user exceptions to not impede communication with other devices
                Logger.Error(e, "Exception in OnDataReceivedCallback callback (L2CAP Channel {0} ({1})) ({2})", ChannelId, (L2CapChannels)ChannelId, e.Message);
            }
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // A disposed channel reports only its id.
            if (_disposed)
            {
                return $"DISPOSED: {nameof(ChannelId)}: {ChannelId}";
            }
            return $"{nameof(ChannelId)}: {ChannelId}, {nameof(IncomingChannel)}: {IncomingChannel}, {nameof(MaxSduSize)}: {MaxSduSize}, {nameof(MaxPduSize)}: {MaxPduSize}";

        }

        /// <summary>
        /// Only the first call with disposing set to true has an effect. Later calls, and calls
        /// with disposing set to false, do nothing. Disposing does not remove the channel from the
        /// layer's subscriptions; it only stops delivery to the callback.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                Logger.Debug($"Dispoing L2CAP Channel with ChannelId {ChannelId}");
                _onDataReceivedCallback = null;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Finalization is suppressed because the cleanup has already run.
            GC.SuppressFinalize(this);
        }
    }
}
