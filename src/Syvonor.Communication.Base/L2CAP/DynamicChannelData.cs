/*
 * Describes one dynamic channel: its CID, SDU and PDU sizes, a mutable credit count and received
 * and total data sizes. It can be built from a bare CID, or from an IL2CapChannel whose ChannelId
 * supplies the CID, and optionally whose maximum sizes supply the SDU and PDU sizes. The channel
 * object can be reached only through the explicit GetByType member. Dispose drops that reference
 * and zeroes the credits, and ToString then reports the channel as disposed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Syvonor.Communication.Base.L2CAP
{
    public sealed class DynamicChannelData : IDynamicChannelDataEx, IDisposable
    {
        /// <summary>
        /// Set only by the two channel-based constructors. It stays null for CID-only instances and
        /// becomes null after Dispose.
        /// </summary>
        private IL2CapChannel _channel;

        private bool _disposed;

        public ushort Cid { get; }

        public ushort SduSize { get; }

        public ushort PduSize { get; }

        public ushort Credits { get; set; }

        public ushort ReceivedDataSize { get; set; }

        public ushort TotalDataSize { get; set; }

        /// <summary>
        /// Returns the channel only when T is exactly IL2CapChannel. For any other T, and for
        /// CID-only or disposed instances, the result is default(T).
        /// </summary>
        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        T IDynamicChannelDataEx.GetByType<T>()
        {
            if (typeof(T) == typeof(IL2CapChannel))
            {
                return _channel as T;
            }

            return default(T);
        }

        public DynamicChannelData(ushort cid, ushort sduSize, ushort pduSize, ushort credits)
        {
            this.Cid          = cid;
            this.SduSize       = sduSize;
            this.PduSize       = pduSize;
            this.Credits      = credits;
            this.ReceivedDataSize  = 0;
        }

        public DynamicChannelData(IL2CapChannel channel, ushort sduSize, ushort pduSize, ushort credits)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            
            this.Cid         = _channel.ChannelId;
            this.SduSize      = sduSize;
            this.PduSize      = pduSize;
            this.Credits     = credits;
            this.ReceivedDataSize = 0;
        }
        
        /// <summary>
        /// The SDU and PDU sizes are read from the channel's MaxSduSize and MaxPduSize, so only the
        /// credit count is supplied by the caller.
        /// </summary>
        public DynamicChannelData(IL2CapChannel channel, ushort credits)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            
            this.Cid         = _channel.ChannelId;
            this.SduSize      = channel.MaxSduSize;
            this.PduSize      = channel.MaxPduSize;
            this.Credits     = credits;
            this.ReceivedDataSize = 0;
        }

        public override string ToString()
        {
            if (_disposed)
            {
                return $"Channel: {Cid} - Disposed";
            }

            return $"Channel: {Cid}, {nameof(SduSize)}: {SduSize}, {nameof(PduSize)}: {PduSize}, {nameof(Credits)}: {Credits}";
        }

        /// <summary>
        /// Cid and the sizes keep their values after Dispose. Only the channel reference and the
        /// credits are cleared, and ToString switches to the disposed form.
        /// </summary>
        public void Dispose()
        {
            _channel = null;
            Credits  = 0;
            _disposed = true;
        }
    }
}
