/*
 * Splits a vendor event payload into its first byte, read as the event identifier, and the
 * remaining bytes, which are copied into a new array.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public class VendorDataEventArgs : HandledBaseEventArgs
    {
        public VendorEventId Id { get; }

        public byte[] Data { get; }

        public VendorDataEventArgs(byte[] data, IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // An empty array throws IndexOutOfRangeException here, because index 0 does not exist.
            Id = (VendorEventId) data[0];

            // For a 5-byte payload, Data gets the 4 bytes at indexes 1 to 4; a 1-byte payload
            // leaves Data empty.
            Data = new byte[data.Length - 1];
            Array.Copy(data, 1, Data, 0, Data.Length);
        }

        public override string ToString()
        {
            return $"Vendor Event ID: {Id}, Data length: {Data.Length}, Handled: {Handled}";
        }
    }
}
