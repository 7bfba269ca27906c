/*
 * Carries one decoded extended advertising report as immutable values. The connectable, scannable,
 * directed, scan-response and legacy flags and the data status are not stored; each is computed
 * from the raw event-type word on every read. The constructor only copies its arguments. ToString
 * joins the raw word in hex, the decoded flags and the payload in hex for logging.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.LeScan.Report
{
    /// <summary>
    /// One report of an LE Extended Advertising Report event. The Is* flags and DataStatus are
    /// decoded from the event-type mask.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LeExtendedAdvertisingReport
    {
        /// <summary>
        /// Raw event-type bit field and the single source for every Is* property and for
        /// DataStatus.
        /// </summary>
        public ushort EventType { get; }
        public Address Address { get; }
        public LeExtendedAdvertiserPrimaryPhy PrimaryPhy { get; }
        public LeExtendedAdvertiserSecondaryPhy SecondaryPhy { get; }
        public byte AdvertisingSid { get; }
        public byte TxPower { get; }
        public sbyte RSSI { get; }
        public ushort PeriodicAdvertisingInterval { get; }
        public Address DirectAddress { get; }
        /// <summary>
        /// Kept as passed in; the constructor does not compare it with Data.Length.
        /// </summary>
        public byte DataLength { get; }
        public byte[] Data { get; }
        public DecodedDataTypes DataTypes { get; }
        public IncomingPacketInfo PacketInfo { get; }

        /// <summary>
        /// Each Is* property tests its own mask bit through HasFlag, so several can be true at
        /// once, for example a report that is both connectable and legacy.
        /// </summary>
        public bool IsConnectable => HasFlag(LeExtendedAdvertisingEventTypeMask.ConnectableAdvertising);
        public bool IsScannable => HasFlag(LeExtendedAdvertisingEventTypeMask.ScannableAdvertising);
        public bool IsDirect => HasFlag(LeExtendedAdvertisingEventTypeMask.DirectedAdvertising);
        public bool IsScanResponse => HasFlag(LeExtendedAdvertisingEventTypeMask.ScanResponse);
        public bool IsLegacyPDU => HasFlag(LeExtendedAdvertisingEventTypeMask.LegacyAdvertisingPDUsUsed);

        /// <summary>
        /// Bits 5 and 6 of the event type: complete, more data to come, or truncated.
        /// </summary>
        public DataStatus DataStatus => (DataStatus)((EventType >> 5) & 0x03);

        public LeExtendedAdvertisingReport(ushort eventType, Address address, LeExtendedAdvertiserPrimaryPhy primaryPhy, LeExtendedAdvertiserSecondaryPhy secondaryPhy,
            byte advertisingSid, byte txPower, sbyte rssi, ushort periodicAdvertisingInterval, Address directAddress, byte dataLength, byte[] data,
            DecodedDataTypes dataTypes, IncomingPacketInfo packetInfo)
        {
            EventType = eventType;
            Address = address;
            PrimaryPhy = primaryPhy;
            SecondaryPhy = secondaryPhy;
            AdvertisingSid = advertisingSid;
            TxPower = txPower;
            RSSI = rssi;
            PeriodicAdvertisingInterval = periodicAdvertisingInterval;
            DirectAddress = directAddress;
            DataLength = dataLength;
            Data = data;
            DataTypes = dataTypes;
            PacketInfo = packetInfo;
        }

        /// <summary>
        /// Returns true when any bit of flag is also set in EventType, so a mask with several bits
        /// counts as present even if only one of them matches.
        /// </summary>
        private bool HasFlag(LeExtendedAdvertisingEventTypeMask flag)
        {
            return (EventType & (ushort)flag) != 0;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // EventType is padded to four hex digits, so 19 prints as 0x0013. It is followed by
            // the decoded flags, and Data is printed through ToHexString next to DataLength.
            return $"LeExtendedAdvertisingReport: [EventType: 0x{EventType:X4} (Connectable: {IsConnectable}, Scannable: {IsScannable}, Directed: {IsDirect}, ScanResponse: {IsScanResponse}, Legacy: {IsLegacyPDU}, {DataStatus}), " +
                   $"Address: {Address}, PrimaryPhy: {PrimaryPhy}, SecondaryPhy: {SecondaryPhy}, Sid: {AdvertisingSid}, TxPower: {TxPower}, RSSI: {RSSI}, Interval: {PeriodicAdvertisingInterval}, " +
                   $"DirectAddress: {DirectAddress}, Data ({DataLength}): {Data.ToHexString()}]";
        }
    }
}
