/*
 * Declares the L2CAP layer: it reserves and releases channel ids, hands out IL2CapChannel
 * subscribers per channel, sends data by connection handle and channel id, and lets callers
 * install PreProcessReceivedData to map incoming payloads per channel.
 */
using System.Threading.Tasks;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IL2CapLayer : IL2CapReceiver
    {
        PreProcessReceivedDataDelegate PreProcessReceivedData { get; set; }

        bool IsChannelActive(ushort channelId);

        /// <summary>
        /// A reserved id is released through RemoveReservedChannel.
        /// </summary>
        ushort ReserveNextAvailableChannel();
        void RemoveReservedChannel(ushort channelId);

        bool IsFixedChannel(ushort channelId);
        IL2CapChannel SubscribeToChannel(ushort channelId);
        IL2CapChannel SubscribeToChannel(ConnectionHandle connectionHandle, ushort channelId, ushort maxSduSize, ushort maxPduSize);
        IL2CapChannel GetChannelSubscriber(ushort channelId);

        void RemoveSubscription(ushort channelId, IL2CapChannel channel);

        void SendData(ConnectionHandle connectionHandle, ushort channelId, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1);
        Task SendDataAsync(ConnectionHandle connectionHandle, ushort channelId, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize= -1);
    }
}
