using System;

namespace Syvonor.Core.Domain
{
    /// <summary>
    /// Where an incoming packet sits in the reader's stream: its running number and when it was
    /// read.
    /// </summary>
    public class IncomingPacketInfo
    {
        public IncomingPacketInfo(long sequenceNumber, DateTime timestamp)
        {
            SequenceNumber = sequenceNumber;
            Timestamp = timestamp;
        }

        public long SequenceNumber { get; }

        public DateTime Timestamp { get; }

        public override string ToString()
        {
            return $"#{SequenceNumber} @ {Timestamp:HH:mm:ss.fff}";
        }
    }
}
