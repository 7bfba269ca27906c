/*
 * Keeps a registry from L2CAP channel ids to channel objects, split by id: ids 1 to 9 live in a
 * fixed array indexed by id, and every other nonzero id lives in a concurrent dictionary.
 * Subscribe, remove, lookup and activity checks each reject id 0 and then pick the store with the
 * same id < 10 test. ReserveNextAvailableChannel hands out dynamic ids by parking a marker object
 * in the dictionary. The marker stays until SubscribeToChannel replaces it with a real channel or
 * RemoveReservedChannel drops it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Logging;

namespace Syvonor.L2CAP
{
    public class ChannelReceiverMap : IChannelReceiverMap
    {
        private readonly ConcurrentDictionary<ushort, IL2CapChannel> _channelReceivers;
        /// <summary>
        /// Indexed directly by channel id; slot 0 is never used because id 0 is rejected.
        /// </summary>
        private readonly IL2CapChannel[] _simpleReceivers;//well-known channels
        /// <summary>
        /// Marker value stored for ids claimed by ReserveNextAvailableChannel; it is compared by
        /// reference.
        /// </summary>
        private static readonly IL2CapChannel ReservedChannel;
        private const int SimpleReceiverCount = 10;
        private const ushort FirstCustomChannelIdToUse = 64;

        private static ILogger Logger
        {
            get { return LogManager.GetLogger<ChannelReceiverMap>(); }
        }

        public ChannelReceiverMap()
        {
            _channelReceivers = new ConcurrentDictionary<ushort, IL2CapChannel>();
            _simpleReceivers = new IL2CapChannel[SimpleReceiverCount];
        }

        public bool SubscribeToChannel(ushort channelId, IL2CapChannel channel)
        {
            ValidateChannelId(channelId);

            if (channel == null)
                throw new ArgumentNullException("channel");

            // Returns true only when the slot or key was empty; an existing subscriber is
            // overwritten either way.
            if (channelId < SimpleReceiverCount)
            {
                var alreadyExisted = _simpleReceivers[channelId] != null;

                _simpleReceivers[channelId] = channel;

                return !alreadyExisted;
            }
                
            var wasAdded = false;
            // The add factory runs only when the key is absent, so wasAdded tells a fresh add from
            // a replacement.
            _channelReceivers.AddOrUpdate(channelId, id =>
            {
                wasAdded = true;
                return channel;
            }, (id, _) => channel);

            return wasAdded;
        }

        public bool RemoveSubscription(ushort channelId, IL2CapChannel expectedChannel)
        {
            ValidateChannelId(channelId);

            IL2CapChannel subscription;
            if (channelId < SimpleReceiverCount)
            {
                subscription = _simpleReceivers[channelId];
                if (subscription == null)
                {
                    Logger.Error("RemoveSubscription: ChannelId not found: {0}", channelId);
                    return false;
                }

                // A null expectedChannel removes whatever is subscribed; otherwise only the same
                // object reference is removed.
                if (expectedChannel != null && subscription != expectedChannel)
                {
                    Logger.Error("RemoveSubscription: ChannelId found but channel object doesn't match. Not removed! (ChannelId: {0})", channelId);
                    return false;
                }

                _simpleReceivers[channelId] = null;
                return true;
            }

            if (!_channelReceivers.TryGetValue(channelId, out subscription))
            {
                Logger.Error("RemoveSubscription: ChannelId not found: {0}", channelId);
                return false;
            }

            // Same matching rule as for the array slots; TryRemove still returns false if another
            // thread removed the key after the lookup.
            if (expectedChannel == null || expectedChannel == subscription)
                return _channelReceivers.TryRemove(channelId, out subscription);

            Logger.Error("RemoveSubscription: ChannelId found but channel object doesn't match. Not removed! (ChannelId: {0})", channelId);
            return false;
        }

        public IL2CapChannel GetSubscriber(ushort channelId)
        {
            ValidateChannelId(channelId);

            // Returns null when nothing is subscribed to the id.
            if (channelId < SimpleReceiverCount)
                return _simpleReceivers[channelId];

            IL2CapChannel subscription;
            _channelReceivers.TryGetValue(channelId, out subscription);
            return subscription;
        }

        public bool IsChannelActive(ushort channelId)
        {
            ValidateChannelId(channelId);

            if (channelId < SimpleReceiverCount)
                return _simpleReceivers[channelId] != null;

            return _channelReceivers.TryGetValue(channelId, out _);
        }

        public bool IsReservedChannel(ushort channelId)
        {
            ValidateChannelId(channelId);

            // Only the dictionary is searched, so ids below 10, which SubscribeToChannel keeps in
            // the array, return false here.
            return _channelReceivers.TryGetValue(channelId, out var channel) && channel == ReservedChannel;
        }

        public ushort ReserveNextAvailableChannel()
        {
            ushort newKey;
            // The search starts at the largest key in use, but never below 64. For keys {64, 70},
            // newKey is 70; TryAdd fails there and 71 is claimed.
            if (_channelReceivers.IsEmpty)
                newKey = FirstCustomChannelIdToUse;
            else
                newKey = Math.Max(_channelReceivers.Keys.OrderBy(i => i).Last(), FirstCustomChannelIdToUse);
            while (true)
            {
                // TryAdd is atomic, so two threads racing for one id cannot both claim it; the
                // loser moves on to the next id.
                var result = _channelReceivers.TryAdd(newKey, ReservedChannel);

                if (result)
                    return newKey;

                newKey++;
            }
        }

        public bool RemoveReservedChannel(ushort channelId)
        {
            ValidateChannelId(channelId);

            // A missing id passes this check and is reported by the TryRemove failure below.
            if (_channelReceivers.TryGetValue(channelId, out var subscription) && subscription != ReservedChannel)
            {
                Logger.Error($"RemoveReservedChannel: Trying to remove normal not-reserved channel: {channelId}");
                return false;
            }

            if (!_channelReceivers.TryRemove(channelId, out subscription))
            {
                Logger.Error($"RemoveReservedChannel: Trying to remove reserved channel: {channelId} but it doesn't exist");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared guard for every public method except ReserveNextAvailableChannel, which takes no
        /// id.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ValidateChannelId(ushort channelId)
        {
            if (channelId == 0)
                throw new ArgumentOutOfRangeException("channelId", "channelId cannot be 0");
            
        }
    }
}
