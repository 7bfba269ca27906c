/*
 * Combines extended advertising reports from the same device into one report per advertising
 * event. Reports are keyed by the hash of the address string. An incomplete report, or a complete
 * scannable one waiting for its scan response, is cached and merged with the next report from that
 * address. The newer report's fields win, and the decoded data types of both are merged. The cache
 * has no lock and persists across calls until Clear.
 */
using System;
using System.Collections.Generic;

using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Domain;
using Syvonor.Domain.DataTypes;
using Syvonor.Logging;

namespace Syvonor.HCI
{
   public class ScanReportMerger
   {
      private readonly Dictionary<int, LeExtendedAdvertisingReport> _cachedAdvReports = new Dictionary<int, LeExtendedAdvertisingReport>();
      private static ILogger Logger => LogManager.GetLogger<ScanReportMerger>();

      public void Clear()
      {
         Logger.Debug("Clearing merged scan reports");
         _cachedAdvReports.Clear();
      }

      public List<LeExtendedAdvertisingReport> MergeLeExtendedAdvertisingReports(IEnumerable<LeExtendedAdvertisingReport> reports, bool scanMergeEnabled)
      {
         if (reports == null)
         {
            throw new ArgumentNullException(nameof(reports));
         }

         var resultList = new List<LeExtendedAdvertisingReport>();

         foreach (var advReport in reports)
         {
            if (Logger.IsDebugEnabled)
            {
               Logger.Debug("Extended advertising report received:\r\n{0}", advReport);
            }

            var addrHash = ((AddressWithoutType)advReport.Address).AddressBytesAsString().GetHashCode();
            _cachedAdvReports.TryGetValue(addrHash, out var existingReport);

            // A cached complete report is emitted on its own when a new report from that address
            // is not a scan response, and the new report starts a fresh entry.
            if (existingReport != null && existingReport.DataStatus == DataStatus.Complete && !advReport.IsScanResponse)
            {
               // new advertising event received, the old one is considered complete
               resultList.Add(existingReport);
               _cachedAdvReports.Remove(addrHash);
               existingReport = null;
            }

            var mergedReport = MergeReports(existingReport, advReport);
            _cachedAdvReports[addrHash] = mergedReport;

            // A complete report is emitted when it is not scannable, is a scan response, or
            // merging is off. Otherwise it stays cached. For example, a complete scannable report
            // is cached, and the following complete scan response is merged with it and emitted as
            // one report.
            if (advReport.DataStatus == DataStatus.Complete)
            {
               if (!advReport.IsScannable || advReport.IsScanResponse || !scanMergeEnabled) // this report has all the data it needs
               {
                  resultList.Add(mergedReport);
                  _cachedAdvReports.Remove(addrHash);
               }
            }
         }

         return resultList;
      }

      /// <summary>
      /// The scalar fields and raw Data come only from newReport. Only the decoded data types are
      /// combined, with the old report's types passed first. With no old report, the result carries
      /// a copy of the new report's types.
      /// </summary>
      internal LeExtendedAdvertisingReport MergeReports(LeExtendedAdvertisingReport oldReport, LeExtendedAdvertisingReport newReport)
      {
         IReadOnlyDictionary<string, BaseDataType[]> mergedDataTypes = new DecodedDataTypes(newReport.DataTypes.Items).Items;

         if (oldReport != null)
            mergedDataTypes = DecodedDataTypes.MergeDataTypes(new DecodedDataTypes(oldReport.DataTypes.Items).Items, mergedDataTypes);

         return new LeExtendedAdvertisingReport(
            newReport.EventType,
            newReport.Address,
            newReport.PrimaryPhy,
            newReport.SecondaryPhy,
            newReport.AdvertisingSid,
            newReport.TxPower,
            newReport.RSSI,
            newReport.PeriodicAdvertisingInterval,
            newReport.DirectAddress,
            newReport.DataLength,
            newReport.Data,
            new DecodedDataTypes((IDictionary<string, BaseDataType[]>)mergedDataTypes),
            newReport.PacketInfo);
      }
   }
}
