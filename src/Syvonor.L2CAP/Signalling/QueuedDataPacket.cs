/*
 * Holds one queued data packet: a byte buffer with a start offset into it, a sequence number and a
 * longest-fragment size, on top of the handle and channel id kept by QueuedPackage.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.L2CAP.Signalling
{
    public class QueuedDataPacket : QueuedPackage
    {
        public long DataPacketSequenceNo { get; }
        public int StartIndex { get; }
        public byte[] Data { get; }
        public int LongestFragment { get; }

        public QueuedDataPacket(ConnectionHandle connectionHandle, ushort channelId, long dataPacketSequenceNo, int startIndex, byte[] data, int longestFragment) 
            : base(connectionHandle, channelId)
        {
            DataPacketSequenceNo = dataPacketSequenceNo;
            StartIndex = startIndex;
            // The caller's array itself is stored, so later changes to it show through.
            Data = data;
            LongestFragment = longestFragment;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Leaves out the data bytes and the base fields.
            return $"QueuedDataPacket: {nameof(DataPacketSequenceNo)}: {DataPacketSequenceNo}, {nameof(StartIndex)}: {StartIndex}, {nameof(LongestFragment)}: {LongestFragment}";
        }
    }
}
