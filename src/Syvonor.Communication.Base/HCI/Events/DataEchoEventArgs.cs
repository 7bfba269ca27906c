using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    /// <summary>
    /// Carries an echoed data payload, as received, together with its sequence number.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DataEchoEventArgs : HciEventArgs
    {
        /// <summary>
        /// Gets the ID of this packet of data returned.
        /// </summary>
        public long DataPacketSequenceNo { get; }
        /// <summary>
        /// Holds the array passed to the constructor as-is, so later writes to that array show
        /// through here.
        /// </summary>
        public IEnumerable<byte> Data { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataEchoEventArgs"/> class.
        /// </summary>
        public DataEchoEventArgs(long dataPacketSequenceNo, byte[] data, IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            DataPacketSequenceNo = dataPacketSequenceNo;
            // A null payload is rejected, so Data is never null; an empty array is accepted and
            // reports length 0.
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Count() is used because Data is an IEnumerable; for the array it holds this is the
            // array length.
            return string.Format("{0}, DataPacketSequenceNo: {1}, Data length: {2}", PacketInfoString, DataPacketSequenceNo, Data.Count());
        }
    }
}
