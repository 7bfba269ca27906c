/*
 * Reports the maximum transmit and receive octet counts after a packet length update.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public class PacketLengthUpdateEventArgs : EventArgs
    {
        public int MaxTxOctets { get; }
        public int MaxRxOctets { get; }

        /// <summary>
        /// Receive comes first among the arguments, the reverse of the property order, so callers
        /// must pass rx before tx.
        /// </summary>
        public PacketLengthUpdateEventArgs(int maxRxOctets, int maxTxOctets)
        {
            MaxRxOctets   = maxRxOctets;
            MaxTxOctets   = maxTxOctets;
        }

        public override string ToString()
        {
            return $"MaxRxOctets: {MaxRxOctets}, MaxTxOctets: {MaxTxOctets}";
        }
    }
}
