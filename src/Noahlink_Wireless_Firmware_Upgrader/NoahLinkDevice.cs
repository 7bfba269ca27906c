using System;
using System.Windows.Forms;

namespace Noahlink_Wireless_Firmware_Upgrader
{
    /// <summary>
    /// One row of the device list: a CPD-1 found through Nibelung.CPD (DeviceInfo, ElecLabel) or a
    /// CPD-2 found through Syvonor.CPD (DeviceInfo2, ElecLabel2, Device).
    /// </summary>
    public class NoahLinkDevice
    {
        public CPDType Type;
        public UInt32 Serial;
        /// <summary>
        /// Firmware (PIC) and NRF versions as "major.minor".
        /// </summary>
        public string FMversion = "";
        public string NrfVersion = "";
        public string Status = "";
        /// <summary>
        /// Ten characters of progress bar while an upgrade runs.
        /// </summary>
        public string Progress = "";

        public Nibelung.CPD.IDeviceInfo DeviceInfo;
        public Nibelung.CPD.ElectronicLabelCollection ElecLabel;

        public Syvonor.CPD.IDeviceInfo DeviceInfo2;
        public Syvonor.CPD.ElectronicLabelCollection ElecLabel2;
        public Syvonor.CPD.IEnumeratedDevice Device;

        /// <summary>
        /// The row's check state against the latest firmware file's version: Checked when the
        /// device has an older firmware, or (CPD-1) its NRF version differs from its firmware
        /// version; Unchecked when it has that version; Indeterminate (locked, never upgraded) when
        /// it has a newer one.
        /// </summary>
        public CheckState CheckVersion(string latestVersion)
        {
            Version device = new Version(FMversion);
            Version latest = new Version(latestVersion);
            if (device > latest)
            {
                return CheckState.Indeterminate;
            }
            if (device < latest || (Type == CPDType.CPD1 && NrfVersion != FMversion))
            {
                return CheckState.Checked;
            }
            return CheckState.Unchecked;
        }

        /// <summary>
        /// Serial, firmware version and status (with the progress bar), padded to stand under the
        /// list's column labels.
        /// </summary>
        public override string ToString()
        {
            return Serial.ToString().PadRight(23) + FMversion.PadRight(33) + Status + " " + Progress;
        }
    }
}
