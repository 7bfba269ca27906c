/*
 * Holds the maximum transmit and receive octet counts and times reported for a connection after an
 * LE data length change.
 */
using System.Diagnostics.CodeAnalysis;

using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public class LeDataLengthChangeEventArgs : HciEventArgs
    {
        public ConnectionHandle ConnectionHandle { get; }
        public int MaxTxOctets { get; }
        public int MaxTxTime { get; }
        public int MaxRxOctets { get; }
        public int MaxRxTime { get; }

        /// <summary>
        /// Values are stored as given with no range check, so callers must pass numbers that are
        /// already decoded.
        /// </summary>
        public LeDataLengthChangeEventArgs(ConnectionHandle connectionHandle, int maxTxOctets, int maxTxTime, int maxRxOctets, int maxRxTime,
            IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            ConnectionHandle = connectionHandle;
            MaxTxOctets = maxTxOctets;
            MaxTxTime = maxTxTime;
            MaxRxOctets = maxRxOctets;
            MaxRxTime = maxRxTime;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Unlike the disconnect and encryption event args, this output leaves out
            // PacketInfoString, so logged text for this event shows no packet info.
            return string.Format("ConnectionHandle: {0}, MaxTxOctets: {1}, MaxTxTime: {2}, MaxRxOctets: {3}, MaxRxTime: {4}",
                ConnectionHandle, MaxTxOctets, MaxTxTime, MaxRxOctets, MaxRxTime);
        }
    }
}
