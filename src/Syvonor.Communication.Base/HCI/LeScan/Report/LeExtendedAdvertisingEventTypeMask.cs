/*
 * Bit flags for the event type field of an extended advertising report.
 */
using System;

namespace Syvonor.Communication.Base.HCI.LeScan.Report
{
    [Flags]
    public enum LeExtendedAdvertisingEventTypeMask : ushort
    {
        ConnectableAdvertising                    = (1 << 0),
        ScannableAdvertising                      = (1 << 1),
        DirectedAdvertising                       = (1 << 2),
        ScanResponse                              = (1 << 3),
        LegacyAdvertisingPDUsUsed                 = (1 << 4),
        /// <summary>
        /// This evaluates to 0, so HasFlag(DataStatusComplete) is true for any value; test bits 5
        /// and 6 instead, e.g. 0x20 &amp; 0x60 == 0x20 means more data to come.
        /// </summary>
        DataStatusComplete                        = (0 << 5                                               ),
        DataStatusIncompleteMoreDataToCome        = (1 << 5),
        DataStatusIncompleteDataTruncated         = (1 << 6),
    }
}
