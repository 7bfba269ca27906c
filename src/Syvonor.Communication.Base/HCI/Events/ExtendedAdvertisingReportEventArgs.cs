using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
   [ExcludeFromCodeCoverage]
   public class ExtendedAdvertisingReportEventArgs : HciEventArgs
   {
      public byte SubeventCode { get; }

      /// <summary>
      /// Gets the <see cref="NumReports" /> property is the number of advertising reports.
      /// </summary>
      public byte NumReports { get; }

      /// <summary>
      /// Gets the <see cref="Reports" /> property is the collection of received advertising reports.
      /// </summary>
      public IReadOnlyCollection<LeExtendedAdvertisingReport> Reports { get; }

      /// <summary>
      /// Initializes a new instance of the <see cref="ExtendedAdvertisingReportEventArgs" /> class.
      /// </summary>
      /// <param name="reports">The collection of received advertising reports.</param>
      /// <param name="packetInfo">The packet info <see cref="IncomingPacketInfo" />.</param>
      public ExtendedAdvertisingReportEventArgs(IEnumerable<LeExtendedAdvertisingReport> reports, IncomingPacketInfo packetInfo) : base(packetInfo)
      {
         // A null sequence is rejected; an empty one gives an empty Reports collection.
         if (reports == null)
         {
            throw new ArgumentNullException(nameof(reports));
         }

         // ToList enumerates the reports once, here, so a lazy source is evaluated at construction
         // time.
         Reports = new ReadOnlyCollection<LeExtendedAdvertisingReport>(reports.ToList());
         NumReports = (byte)Reports.Count;
      }
   }
}
