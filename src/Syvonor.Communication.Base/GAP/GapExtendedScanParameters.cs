/*
 * Extends the HCI extended scan parameters with the GAP-level enable flag, duplicate filtering,
 * duration and period, and its ToString prefixes those with the base class's own text.
 */
using Syvonor.Communication.Base.HCI.LeScan;

namespace Syvonor.Communication.Base.GAP
{
    public class GapExtendedScanParameters : LeExtendedScanParameters
    {
        public bool Enable { get; set; }
        public LeExtendedFilterDuplicates FilterDuplicates { get; set; }
        public ushort Duration { get; set; }
        public ushort Period { get; set; }

        public override string ToString()
        {
            return $"{nameof(LeExtendedScanParameters)}: {base.ToString()}, {nameof(Enable)}: {Enable}, {nameof(FilterDuplicates)}: {FilterDuplicates}, {nameof(Duration)}: {Duration}, {nameof(Period)}: {Period}";
        }
    }
}
