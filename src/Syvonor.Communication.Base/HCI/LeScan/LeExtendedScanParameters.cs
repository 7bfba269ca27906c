using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.HCI.LeScan
{
    /// <summary>
    /// Parameters of LE Set Extended Scan Parameters; only the 1M PHY is configured.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LeExtendedScanParameters
    {
        public OwnAddressType OwnAddressType { get; set; }
        public FilterPolicy ScanningFilterPolicy { get; set; }
        public LeExtendedScanPhyParameters Phy1M { get; set; }

        public override string ToString()
        {
            return $"{nameof(OwnAddressType)}: {OwnAddressType}, {nameof(ScanningFilterPolicy)}: {ScanningFilterPolicy}, {nameof(Phy1M)}: [{Phy1M}]";
        }
    }
}
