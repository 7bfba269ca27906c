/*
 * Contract for a table from channel IDs to subscribed channels, plus a set of reserved IDs;
 * removal names the channel expected at that ID.
 */
using Syvonor.Communication.Base.L2CAP;

namespace Syvonor.L2CAP
{
    public interface IChannelReceiverMap
    {
        bool SubscribeToChannel(ushort channelId, IL2CapChannel channel);
        bool RemoveSubscription(ushort channelId, IL2CapChannel expectedChannel);
        IL2CapChannel GetSubscriber(ushort channelId);
        bool IsChannelActive(ushort channelId);
        bool IsReservedChannel(ushort channelId);
        ushort ReserveNextAvailableChannel();
        bool RemoveReservedChannel(ushort channelId);
    }
}
