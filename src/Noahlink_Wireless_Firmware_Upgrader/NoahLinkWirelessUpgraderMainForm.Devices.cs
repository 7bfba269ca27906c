namespace Noahlink_Wireless_Firmware_Upgrader
{
    public partial class NoahLinkWirelessUpgraderMainForm
    {
        /// <summary>
        /// The last enumeration of each library: CPD-1 dongles through Nibelung.CPD, CPD-2 dongles
        /// through Syvonor.CPD. Empty until the first scan.
        /// </summary>
        private Nibelung.CPD.IEnumeratedDevice[] devices = new Nibelung.CPD.IEnumeratedDevice[0];
        private Syvonor.CPD.IEnumeratedDevice[] devices2 = new Syvonor.CPD.IEnumeratedDevice[0];

        /// <summary>
        /// The device being upgraded; null after an error.
        /// </summary>
        private Nibelung.CPD.IEnumeratedDevice currentEnumeratedDevice;
        private Syvonor.CPD.IEnumeratedDevice currentEnumeratedDevice2;
    }
}
