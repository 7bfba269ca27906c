/*
 * Holds the result of an LE PHY update on a connection: a numeric status and the transmit and
 * receive PHY values, all kept as plain ints.
 */
using System.Diagnostics.CodeAnalysis;

using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public class LePhyUpdateCompleteEventArgs : HciEventArgs
    {
        /// <summary>
        /// Status is a plain int, not HciErrorCode, so there is no IsSuccess check or mapped status
        /// text here as there is in the encryption event args.
        /// </summary>
        public int Status { get; }
        public ConnectionHandle ConnectionHandle { get; }
        public int TxPhy { get; }
        public int RxPhy { get; }

        public LePhyUpdateCompleteEventArgs(int status, ConnectionHandle connectionHandle, int txPhy, int rxPhy, IncomingPacketInfo packetInfo) : 
            base(packetInfo)
        {
            Status = status;
            ConnectionHandle = connectionHandle;
            TxPhy = txPhy;
            RxPhy = rxPhy;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("Status: {0}, ConnectionHandle: {1}, TxPhy: {2}, RxPhy: {3}", Status, ConnectionHandle, TxPhy, RxPhy);
        }
    }
}
