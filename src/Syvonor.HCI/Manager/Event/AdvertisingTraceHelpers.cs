/*
 * Writes a readable, offset-by-offset trace of one LE extended advertising report for logging. The
 * input is a buffer and a start offset. The private overload copies the bytes from that offset on
 * and appends one line per fixed header field at offsets 0 to 23, then the payload from offset 24.
 * The two public overloads differ only in whether a report-number header line comes first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Syvonor.Core;
using Syvonor.Domain;

namespace Syvonor.HCI.Manager.Event
{
    [ExcludeFromCodeCoverage]
    internal class AdvertisingTraceHelpers
    {
        /// <summary>
        /// Starts from an empty builder, so the output holds only the field lines and no report
        /// header.
        /// </summary>
        public static string DumpRawExtendedReport(byte[] data, int index)
        {
            return DumpRawExtendedReport(new StringBuilder(), data, index).ToString();
        }

        /// <summary>
        /// Adds a header with the given report number, total and start offset first; the parser
        /// passes a zero-based number, so the first of three reports reads 0 / 3.
        /// </summary>
        public static string DumpRawExtendedReport(byte[] data, int index, int reportNumber, int reportTotal)
        {
            var sb = new StringBuilder();
            sb.AppendFormatLine("Report {0} / {1}, starting at offset: {2}", reportNumber, reportTotal, index);
            return DumpRawExtendedReport(sb, data, index).ToString();
        }

        private static StringBuilder DumpRawExtendedReport(StringBuilder sb, byte[] data, int index)
        {
            // Every offset below is relative to the report start; fewer than 24 bytes cannot hold
            // the fixed fields, so only an error line is written.
            var arr = data.Skip(index).ToArray();

            if (arr.Length < 24)
            {
                sb.AppendLine("ERROR: Not enough data");
                return sb;
            }

            var eventType = BitConverter.ToUInt16(arr, 0);
            // Only the byte at offset 0 is shown, cast to the advertising event type enum.
            sb.AppendFormatLine("[{0}]   : Event Type ({1} = {2})", 0,
                (byte)arr[0], (Communication.Base.HCI.Advertising.AdvertisingEventType)arr[0]);

            var type = (AddressType)arr[2];
            sb.AppendFormatLine("[{0}]   : Address Type ({1} = {2})", 2, (byte)arr[2], type);

            var addressBytes = arr.Skip(3).Take(6).ToArray();
            var address = new AddressWithoutType(addressBytes);
            sb.AppendFormatLine("[{0}-{1}] : Address Bytes ({2}) ({3})", 3, 8, addressBytes.ToHexString(false),
                address);

            var primaryPhy = arr[9];
            sb.AppendFormatLine("[{0}]   : Primary PHY ({1})", 9, primaryPhy);

            var secondaryPhy = arr[10];
            sb.AppendFormatLine("[{0}]   : Secondary PHY ({1})", 10, secondaryPhy);

            var sid = arr[11];
            sb.AppendFormatLine("[{0}]   : SID ({1})", 11, sid);

            var txPower = arr[12];
            sb.AppendFormatLine("[{0}]   : TxPower ({1})", 12, txPower);

            var rssi = arr[13];
            sb.AppendFormatLine("[{0}]   : RSSI ({1})", 13, rssi);

            var intvl = BitConverter.ToUInt16(arr, 14);
            sb.AppendFormatLine("[{0}]   : Periodic Advertising Interval ({1})", 14, intvl);

            type = (AddressType)arr[16];
            sb.AppendFormatLine("[{0}]   : Directed Address Type ({1} = {2})", 16, (byte)arr[16], type);

            addressBytes = arr.Skip(17).Take(6).ToArray();
            address = new AddressWithoutType(addressBytes);
            sb.AppendFormatLine("[{0}-{1}] : Directed Address Bytes ({2}) ({3})", 17, 22, addressBytes.ToHexString(false),
                address);

            var dataLength = arr[23];
            sb.AppendFormatLine("[{0}]   : Data Length ({1})", 23, dataLength);

            // Flags a length byte that claims more than follows the header: with 30 bytes left and
            // a length of 10, only 6 are present, so the note reads expected 10 : 6.
            var incompleteData =
                arr.Length - 24 < dataLength
                    ? $" !! LENGTH MISMATCH (expected (from [{23}]) {dataLength} : {arr.Length - 24})"
                    : "";

            // Take stops at the end of the array, so a short payload still prints the bytes that
            // exist.
            sb.AppendFormatLine("[{0}]   : Data  {1}{2}", 24, arr.Skip(24).Take(dataLength).ToHexString(false),
                incompleteData);
            sb.AppendLine();
            return sb;
        }
    }
}
