/*
 * Accumulates what a scanner has learned about one advertiser from a stream of LE extended
 * advertising reports. The constructor either starts empty or passes the first report to
 * UpdateValues, and each later report also goes through UpdateValues. Decoded AD types always go
 * into AdData, and also into AdDataExtended or AdDataLegacy depending on the mapped event type.
 * When the previous report's DataStatus was MoreData, the new fragment is merged into what was
 * held and its raw bytes are appended; otherwise the report replaces it. Local names seen earlier
 * survive a later report that lacks them or carries a blank one.
 */
using System;
using System.Linq;

using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.CPD.Helpers;
using Syvonor.Domain;
using Syvonor.Domain.DataTypes;
using Syvonor.Core.Domain;

namespace Syvonor.CPD.Device
{
    public class AdDataStore
    {
        /// <summary>
        /// Raw AD bytes of the current report, or of the current chain of fragments when reports
        /// arrived with MoreData; readers only get copies through Data.
        /// </summary>
        private byte[] _data;

        public sbyte RSSI { get; private set; }

        /// <summary>
        /// Running total across all reports; each call adds the number of advertisement type flags
        /// in that report's mapped type.
        /// </summary>
        public int AdvertisementsReceived { get; private set; }

        /// <summary>
        /// Returns:
        /// 1) All Legacy PDU AD data (if incoming report was Legacy PDU from Advertiser) so far gathered.
        /// 
        /// or
        /// 
        /// 2) All data gathered in TYPE ADV_EXT_IND packages so far gathered.
        /// </summary>
        public IAdData AdData { get; private set; }

        /// <summary>
        /// Returns:
        /// 1) All Legacy PDU AD data gathered so far.
        /// 
        /// </summary>
        public IAdData AdDataLegacy { get; private set; }

        /// <summary>
        /// Returns:
        /// 1) All AD data gathered in TYPE ADV_EXT_IND packages so far gathered.
        /// </summary>
        public IAdData AdDataExtended { get; private set; }

        /// <summary>
        /// Bitwise OR of every advertisement type seen so far; it only gains flags and never loses
        /// them.
        /// </summary>
        public AdvertisementTypes Advertisement { get; private set; }

        public bool IsDirect { get; private set; }

        public bool IsConnectable { get; private set; }

        public bool IsScannable { get; private set; }

        public bool IsScanResponse { get; private set; }

        public bool IsLegacyPDU { get; private set; }

        /// <summary>
        /// Status of the most recent report; UpdateValues reads it before overwriting it, so it
        /// decides whether the next report is treated as a continuation.
        /// </summary>
        public DataStatus DataStatus { get; private set; }

        public byte[] Data
        {
            get
            {
                // ToArray builds a new array, so callers cannot alter the stored bytes.
                return _data.ToArray();
            }
        }

        public LeExtendedAdvertiserPrimaryPhy PrimaryPhy { get; private set; }

        public LeExtendedAdvertiserSecondaryPhy SecondaryPhy { get; private set; }

        public byte AdvertisingSid { get; private set; }

        public byte TxPower { get; private set; }

        public ushort PeriodicAdvertisingInterval { get; private set; }

        public Syvonor.Domain.Address DirectAddress { get; private set; }

        public IncomingPacketInfo PacketInfo { get; private set; }


        public AdDataStore(LeExtendedAdvertisingReport report)
        {
            if (report == null)
            {
                // With no report, every collection starts empty so readers need no null checks,
                // and AdvertisementsReceived stays 0.
                AdData = new AdData();
                AdDataLegacy = new AdData();
                AdDataExtended = new AdData();
                Advertisement = AdvertisementTypes.None;
                RSSI = 0;
                _data = new byte[0];
                return;
            }
            UpdateValues(report);
        }

        /// <summary>
        /// The report must be non-null, since its DataTypes are read first.
        /// </summary>
        public void UpdateValues(LeExtendedAdvertisingReport report)
        {
            DecodedDataTypes ddt = report.DataTypes;
            sbyte rssi = report.RSSI;

            if (ddt == null) throw new ArgumentNullException("ddt");

            var type = Mappers.MapAdvertisementType(report.EventType);
            AdvertisementsReceived += CountAdvertisementTypes(type);

            CompleteLocalNameDataType completeLocalNameDataType = null;
            ShortenedLocalNameDataType shortenedLocalNameDataType = null;

            // keep localnames since they can be changed OOB even after the advertise has been sent
            if (AdData != null)
            {
                // Names are taken from the AdData built by the previous call, before it is
                // replaced below; on the first call from the constructor AdData is still null, so
                // nothing is kept.
                completeLocalNameDataType = AdData.DataTypes.GetLastOrDefault<CompleteLocalNameDataType>();
                shortenedLocalNameDataType = AdData.DataTypes.GetLastOrDefault<ShortenedLocalNameDataType>();
            }

            RSSI = rssi;
            Advertisement |= type;

            // always use the "live" data
            if (this.DataStatus == DataStatus.MoreData)
            {
                // DataStatus still holds the previous report's status here. MoreData means this
                // report continues that one, so its types are merged with the held ones and its
                // bytes are appended; otherwise the report starts afresh and replaces both.
                AdData = new AdData(
                         new DecodedDataTypes(
                             DecodedDataTypes.MergeDataTypes(
                                 AdData.DataTypes.Items, report.DataTypes.Items
                             )
                         )
                         );

                _data = _data.Concat(report.Data).ToArray();
            }
            else
            {

                AdData = new AdData(ddt);
                _data = report.Data;
            }

            // we need to keep all the adv looking info for user binds:
            if (type.HasFlag(AdvertisementTypes.ADV_EXT_IND)) // do not mix with legacy in this case!!
            {
                // always use the "live" data
                if (DataStatus == DataStatus.MoreData)
                {
                    // AdData at this point already includes this report's types, so the extended
                    // view is built from that merged set plus the report's items again.
                    AdDataExtended = new AdData(
                         new DecodedDataTypes(
                             DecodedDataTypes.MergeDataTypes(
                                 AdData.DataTypes.Items, report.DataTypes.Items
                             )
                         )
                         );
                }
                else
                {
                    AdDataExtended = new AdData(ddt);
                    _data = report.Data;
                }
            }

            // The legacy view is refreshed only for these three types; any other type leaves
            // AdDataLegacy as it was.
            if (type.HasFlag(AdvertisementTypes.ADV_IND) || type.HasFlag(AdvertisementTypes.SCAN_RSP) || type.HasFlag(AdvertisementTypes.ADV_DIRECT_IND))
            {
                // always use the "live" data
                if (DataStatus == DataStatus.MoreData)
                {
                    AdDataLegacy = new AdData(
                             new DecodedDataTypes(
                                 DecodedDataTypes.MergeDataTypes(
                                     AdData.DataTypes.Items, report.DataTypes.Items
                                 )
                             )
                             );
                }
                else
                {

                    AdDataLegacy = new AdData(ddt);
                    _data = report.Data;
                }
            }

            IsConnectable = report.IsConnectable;
            IsDirect = report.IsDirect;
            IsScannable = report.IsScannable;
            IsScanResponse = report.IsScanResponse;
            IsLegacyPDU = report.IsLegacyPDU;
            // Stored only after the MoreData checks above, so those checks saw the previous
            // report's status and not this one's.
            DataStatus = report.DataStatus;
            PrimaryPhy = report.PrimaryPhy;
            SecondaryPhy = report.SecondaryPhy;
            AdvertisingSid = report.AdvertisingSid;
            TxPower = report.TxPower;
            PeriodicAdvertisingInterval = report.PeriodicAdvertisingInterval;
            PacketInfo = report.PacketInfo;
            DirectAddress = report.DirectAddress;

            // keep localname as they may have been changed  by incoming scan response report later on
            if (completeLocalNameDataType != null)
            {
                var current = AdData.DataTypes.GetLastOrDefault<CompleteLocalNameDataType>();

                // The earlier name is restored when the new data has none or only whitespace. For
                // example, a scan response that omits the name does not erase the one from the
                // advertisement, while a non-blank new name wins.
                if (current == null || current.LocalName.Trim().Length == 0)
                    AdData.DataTypes.ReplaceType<CompleteLocalNameDataType>(completeLocalNameDataType);
            }

            if (shortenedLocalNameDataType != null)
            {
                var current = AdData.DataTypes.GetLastOrDefault<ShortenedLocalNameDataType>();

                if (current == null || current.LocalName.Trim().Length == 0)
                    AdData.DataTypes.ReplaceType<ShortenedLocalNameDataType>(shortenedLocalNameDataType);

            }
        }

        /// <summary>
        /// Changes only the signal strength, leaving all AD data, flags and counters untouched.
        /// </summary>
        public void SetRssi(sbyte value)
        {
            RSSI = value;
        }

        public static int CountAdvertisementTypes(AdvertisementTypes at)
        {
            // Counts every enum member whose bits are all set in at, skipping None, which HasFlag
            // always matches. If the enum's other members are single bits, ADV_IND | SCAN_RSP
            // gives 2.
            return Enum.GetValues(typeof(AdvertisementTypes))
                .Cast<AdvertisementTypes>()
                .Where(a => at.HasFlag(a))
                .Count(a => a != AdvertisementTypes.None);
        }
    }
}
