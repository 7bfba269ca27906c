/*
 * Implements a connection-oriented channel that, when flagged as incoming, hands received data to
 * a dynamic channel dispatcher instead of processing it straight away. Channels not flagged as
 * incoming pass data directly to the base receive path. Separately, a handler on the dispatcher's
 * dispatch event picks out queued packets for this channel's connection handle and channel id and
 * feeds them to the base receive path. The constructor subscribes that handler and Dispose removes
 * it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;
using Syvonor.Logging;
using Syvonor.L2CAP.Signalling;

namespace Syvonor.L2CAP
{
    /// <summary>
    /// Connection-oriented L2CAP channel.
    /// </summary>
    public class L2CapConnectionOrientedChannel
        :L2CapChannel
    {
        /// <summary>
        /// HCI connection handle.
        /// </summary>
        private readonly ConnectionHandle _connectionHandle;
        /// <summary>
        /// Required; the constructor throws on null, and this channel subscribes to its dispatch
        /// event.
        /// </summary>
        private readonly IDynamicChannelDispatcher _dynamicChannelDispatcher;
        private static ILogger Logger => LogManager.GetLogger<L2CapConnectionOrientedChannel>();

        public L2CapConnectionOrientedChannel(ConnectionHandle connectionHandle, 
            ushort channelId, 
            IL2CapLayer l2CapLayer,
            ushort maxSduSize,
            ushort maxPduSize,
            bool incomingChannel,
            IDynamicChannelDispatcher dynamicChannelDispatcher,
            string name = null) : 
                base(channelId, l2CapLayer, incomingChannel, name)
        {
            
            // Both sizes are checked before any field is set or the event is subscribed, so a
            // rejected channel leaves no subscription behind; for example 22 throws and 23 passes.
            if (maxSduSize < 23)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxSduSize), 
                    $"Max SDU size must be at least {(ushort)23} bytes");
            }

            if (maxPduSize < 23)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxPduSize), 
                    $"MPS must be at least {(ushort)23} bytes");
            }

            _connectionHandle = connectionHandle;
            _dynamicChannelDispatcher = dynamicChannelDispatcher ?? throw new ArgumentNullException(nameof(dynamicChannelDispatcher));
            
            MaxSduSize = maxSduSize;
            MaxPduSize = maxPduSize;
            
            // From here the dispatcher holds a reference to this channel until Dispose
            // unsubscribes.
            _dynamicChannelDispatcher.OnPacketDispatch += DynamicChannelDispatcherOnPacketDispatchAsync;
        }

        public override async Task DataReceivedAsync(byte[] data,
            int longestFragment,
            ConnectionHandle connectionHandle,
            long dataPacketSequenceNo,
            int startIndex,
            CancellationToken cancellationToken)
        {
            // Incoming data is not processed inline: it goes to the dispatcher together with its
            // sequence number and start index, and base processing happens only in the dispatch
            // handler.
            if (IncomingChannel)
            {
                await _dynamicChannelDispatcher.DispatchChannelDataAsync(
                    connectionHandle, 
                    ChannelId,
                    dataPacketSequenceNo,
                    startIndex,
                    data,
                    longestFragment,
                    cancellationToken).ConfigureAwait(false);
            
            }
            else
            {
                await base.DataReceivedAsync(data, longestFragment, connectionHandle, dataPacketSequenceNo, startIndex, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DynamicChannelDispatcherOnPacketDispatchAsync(object sender, DynamicDispatchedPacketEventArgs e,
            CancellationToken cancellationToken)
        {
            // Only packets whose connection handle and channel id match this channel are taken up;
            // any others are left untouched.
            if (e.MatchChannel(_connectionHandle, ChannelId))
            {
                if (e.Packet is QueuedDataPacket queuedDataPacket)
                {
                    // Exceptions from the base receive path are logged and swallowed, and the
                    // packet is still marked handled afterwards.
                    try
                    {
                        await base.DataReceivedAsync(queuedDataPacket.Data, 
                            queuedDataPacket.LongestFragment,
                            queuedDataPacket.ConnectionHandle,
                            queuedDataPacket.DataPacketSequenceNo,
                            queuedDataPacket.StartIndex,
                            cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception e1)
                    {
                        Logger.Error(e1, "Data receiver error: " + e1.Message);
                    }

                    e.Handled = true;
                }
                else
                {
                    // A matching packet that is not a QueuedDataPacket is only logged and is not
                    // marked handled.
                    Logger.Warn($"Received queued-up unexpected package: {e.Packet}");
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing before base disposal stops dispatched packets from reaching this
            // channel once it is being torn down.
            _dynamicChannelDispatcher.OnPacketDispatch -= DynamicChannelDispatcherOnPacketDispatchAsync;
            base.Dispose(disposing);
        }
    }

}
