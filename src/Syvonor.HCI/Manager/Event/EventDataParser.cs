/*
 * Turns raw LE Extended Advertising Report event bytes into report objects.
 * ParseLeExtendedAdvertisingReports reads a report count and then walks the reports one after
 * another. Each report is a 24-byte fixed header plus a payload whose length is stored at header
 * offset 23. TryCreateLeExtendedAdvertisingReport builds one report and uses GetAddress and
 * TryCreateAddress for the addresses. Malformed input goes through LogMalformedData, which logs it
 * and passes the message to the callback given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Syvonor.Communication.Base.HCI.Advertising;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.HCI.Manager.Event
{
    public class EventDataParser
    {
        public delegate void ReportMalformedDataDelegate(string errorMessage);

        private readonly ReportMalformedDataDelegate _reportMalformedData;
        private readonly DataTypeDecoder _dataTypeDecoder;

        private static Syvonor.Logging.ILogger Logger =>
            Syvonor.Logging.LogManager.GetLogger<EventDataParser>();

        public EventDataParser(DataTypeDecoder dataTypeDecoder, ReportMalformedDataDelegate reportMalformedData)
        {
            _dataTypeDecoder = dataTypeDecoder;
            _reportMalformedData = reportMalformedData;
        }

        public IEnumerable<LeExtendedAdvertisingReport> ParseLeExtendedAdvertisingReports(byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            // The first byte is the report count; a count of 0 or above 10 is reported as
            // malformed and returns null rather than an empty list, so callers must handle null.
            var numReports = (uint)data[index++];
            if (numReports == 0 || numReports > 10)
            {
                LogMalformedData(null, "Invalid number of LE Extende Advertising Reports. Must be between 1-10 (actual value {0})", numReports);
                return null;
            }

            var reports = new List<LeExtendedAdvertisingReport>();
            for (var i = 0; i < numReports; i++)
            {
                var remaining = data.Length - index;

                // The debug dump is built only when debug logging is on, because it copies and
                // formats the whole remaining buffer.
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug(AdvertisingTraceHelpers.DumpRawExtendedReport(data, index, i, (int)numReports));
                }

                // A report shorter than its 24-byte fixed header ends parsing; the reports already
                // parsed are still returned.
                if (remaining < 24)
                {
                    var arr = data.Skip(index).ToArray();
                    LogMalformedData(null, "Invalid remaining size of LE Advertising report (remaining size {0}, data: {1})", remaining, arr.ToHexString(false));
                    return reports;
                }

                var dataLength = data[index + 23];

                var expectedSize = 24 + dataLength;
                // When the length byte claims more than remains, the header is still parsed with a
                // data length of zero and parsing stops after this report.
                if (remaining < expectedSize)
                {
                    Logger.Warn("Incomplete LE Advertising Report received: {0}", AdvertisingTraceHelpers.DumpRawExtendedReport(data, index));
                    var report = TryCreateLeExtendedAdvertisingReport(data, index, 0, packetInfo);
                    reports.Add(report);
                    LogMalformedData(null, "LE Advertising report with incomplete custom data received. Parsed without custom data: {0}", report);
                    return reports;
                }

                reports.Add(TryCreateLeExtendedAdvertisingReport(data, index, dataLength, packetInfo));
                // Moves to the next report: with a data length of 5, the next report starts 29
                // bytes further on.
                index += 24 + dataLength;
            }

            return reports;
        }

        public LeExtendedAdvertisingReport TryCreateLeExtendedAdvertisingReport(byte[] data, int index, byte dataLength, IncomingPacketInfo packetInfo)
        {
            try
            {
                var eventType = BitConverter.ToUInt16(data, index);

                var type = data[index + 2];
                // An address type of 255 leaves the advertiser address null, while the directed
                // address at offset 16 is parsed whatever its type byte holds.
                var address = type != 255 ? GetAddress(data, index, 2) : null;

                var primaryPhy = data[index + 9];
                var secondaryPhy = data[index + 10];
                var sid = data[index + 11];
                var txPower = data[index + 12];
                // RSSI is reinterpreted as signed, so a byte of 0xC4 becomes -60.
                var rssi = (sbyte)data[index + 13];
                var intvl = BitConverter.ToUInt16(data, index + 14);

                var directedAddress = GetAddress(data, index, 16);

                var dataBytes = ByteExtensions.SubArray(data, index + 24, dataLength);
                var decodedDataTypes = _dataTypeDecoder.DecodeDataTypes(dataBytes);

                return new LeExtendedAdvertisingReport(eventType, address, (LeExtendedAdvertiserPrimaryPhy)primaryPhy, (LeExtendedAdvertiserSecondaryPhy)secondaryPhy, sid, txPower, rssi, intvl, directedAddress, dataLength, dataBytes, decodedDataTypes, packetInfo);
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported, then rethrown with its original stack trace;
                // this class has no outer catch, so the exception also leaves
                // ParseLeExtendedAdvertisingReports.
                LogMalformedData(ex, "Malformed Advertising Event received");
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        public Address GetAddress(byte[] data, int index, int offset)
        {
            var addressType = (AddressType)data[index + offset];
            var addressBytes = ByteExtensions.SubArray(data, index + offset + 1, 6);
            return TryCreateAddress(addressType, addressBytes);
        }

        public Address TryCreateAddress(AddressType addressType, IEnumerable<byte> address)
        {
            try
            {
                // The six address bytes are reversed from their buffer order before the Address is
                // built.
                return new Address(addressType, address.Reverse());
            }
            catch (Exception ex)
            {
                LogMalformedData(ex, "Malformed Advertising Event received (bad address)");
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        private void LogMalformedData(Exception ex, string format, params object[] args)
        {
            var logLine = string.Format(format, args);
            if (ex != null)
            {
                Logger.Error(ex, logLine);
            }
            else
            {
                Logger.Warn(logLine);
            }

            // The same formatted line that was logged is passed to the optional callback, if one
            // was supplied.
            _reportMalformedData?.Invoke(logLine);
        }
    }
}
