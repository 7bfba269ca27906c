// STAND-IN for Nibelung.CPD, the older CPD-1 (NoahLINK Wireless) library with a synchronous API
// that NoahD (src/CPD.Downgrader) and the Upgrader (src/Noahlink_Wireless_Firmware_Upgrader) call.
// Its code is not here, so this file holds only the members those two call. A dongle is a
// "*.dongle" file in the folder named by the CPD_STANDIN environment variable (key=value lines:
// kind, serial, pic, nrf, model, fcc, ic, ...). Versions, serial and electronic label are read from
// that file; an update reads the version from the .upd manifest and writes it back into the file as
// the new PIC and NRF versions.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Nibelung.CPD
{
    /// <summary>
    /// Progress of an update: statusCode 0 while running, 1 when done, negative on error.
    /// </summary>
    public delegate void UpdateProgressCallback(int percentage, int statusCode);

    public enum AvailableReason
    {
        Unknown,
        Available,
        AlreadyConnected,
        InvalidDevice
    }

    public interface IEnumeratedDevice
    {
        AvailableReason AvailableReason { get; }

        IDeviceInfo DeviceInfo { get; }
    }

    public interface IDeviceInfo
    {
        IFirmware Firmware { get; }

        string FirmwareVersion { get; }

        Version FirmwareVersionNumber { get; }

        Version NrfVersion { get; }

        string SerialNumber { get; }

        string DetailedVersion { get; }

        bool IsElectronicLabelAvailable { get; }

        ElectronicLabelCollection ElectronicLabel { get; }
    }

    public interface IFirmware
    {
        bool ShouldUpdateTo(string updFilename);

        void DoUpdate(string updFilename, UpdateProgressCallback updateCallback);
    }

    /// <summary>
    /// The electronic label (model, FCC id, IC id) of a dongle.
    /// </summary>
    public class ElectronicLabelCollection
    {
        public string Model { get; }
        public string Fcc { get; }
        public string Ic { get; }

        internal ElectronicLabelCollection(string model, string fcc, string ic)
        {
            Model = model;
            Fcc = fcc;
            Ic = ic;
        }
    }

    /// <summary>
    /// Reads the firmware version of a .upd manifest.
    /// </summary>
    public static class FirmwareHelpers
    {
        private static readonly byte[] Signature = { 0x3D, 0xB8, 0xF3, 0x96 };

        /// <summary>
        /// The version is (byte 20, byte 21) of a file longer than 32 bytes that starts with the
        /// signature; any other content gives null. File read errors reach the caller.
        /// </summary>
        public static Version VerifyGetUpdateVersion(string updFilename)
        {
            if (updFilename == null)
                throw new ArgumentNullException(nameof(updFilename));

            byte[] content = File.ReadAllBytes(updFilename);
            if (content.Length <= 32 || !content.Take(Signature.Length).SequenceEqual(Signature))
                return null;
            return new Version(content[20], content[21]);
        }
    }

    /// <summary>
    /// Lists the dongles: one per "*.dongle" file of the CPD_STANDIN folder, in name order.
    /// </summary>
    public class DeviceEnumerator
    {
        /// <summary>
        /// With checkAvailability false every AvailableReason stays Unknown.
        /// </summary>
        public IEnumeratedDevice[] EnumerateAllDevices(bool checkAvailability)
        {
            string folder = Environment.GetEnvironmentVariable("CPD_STANDIN");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new IEnumeratedDevice[0];

            return Directory.GetFiles(folder, "*.dongle")
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => (IEnumeratedDevice)new EnumeratedDevice(path, checkAvailability))
                .ToArray();
        }
    }

    internal class EnumeratedDevice : IEnumeratedDevice
    {
        private readonly string _path;
        private DeviceInfo _deviceInfo;

        public AvailableReason AvailableReason { get; }

        /// <summary>
        /// Read from the file on first use.
        /// </summary>
        public IDeviceInfo DeviceInfo => _deviceInfo ?? (_deviceInfo = new DeviceInfo(_path));

        public EnumeratedDevice(string path, bool checkAvailability)
        {
            _path = path;
            if (checkAvailability)
                AvailableReason = CheckAvailability();
        }

        private AvailableReason CheckAvailability()
        {
            try
            {
                // A dongle opened elsewhere (by the dongle stand-in) can't be had exclusively.
                using (new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (IOException)
            {
                return AvailableReason.AlreadyConnected;
            }

            IDeviceInfo info = DeviceInfo;
            return info.SerialNumber == null || info.FirmwareVersionNumber == null ?
                AvailableReason.InvalidDevice : AvailableReason.Available;
        }
    }

    internal class DeviceInfo : IDeviceInfo
    {
        private readonly string _path;
        private Dictionary<string, string> _keys;

        public IFirmware Firmware { get; }

        private string DeviceTypeName => Key("kind") == "cpd-2" ? "NoahLINK Wireless 2" : "NoahLINK Wireless";

        public string FirmwareVersion => DeviceTypeName + (NrfVersion == null ? "" : " " + NrfVersion) + ", BLE";

        /// <summary>
        /// The PIC firmware version.
        /// </summary>
        public Version FirmwareVersionNumber => ParseVersion(Key("pic"));

        public Version NrfVersion => ParseVersion(Key("nrf"));

        public string SerialNumber => Key("serial");

        public string DetailedVersion => $"{DeviceTypeName} PIC: {FirmwareVersionNumber}, NRF: {NrfVersion}, BLE: True";

        public bool IsElectronicLabelAvailable => Key("model") != null;

        public ElectronicLabelCollection ElectronicLabel
        {
            get
            {
                if (!IsElectronicLabelAvailable)
                    throw new InvalidOperationException("ElectronicLabel is not available");
                return new ElectronicLabelCollection(Key("model"), Key("fcc"), Key("ic"));
            }
        }

        public DeviceInfo(string path)
        {
            _path = path;
            _keys = ReadKeys(File.ReadAllLines(path));
            Firmware = new Firmware(this);
        }

        public override string ToString()
        {
            return $"{DeviceTypeName} {SerialNumber}  (PIC {FirmwareVersionNumber}, NRF {NrfVersion})";
        }

        /// <summary>
        /// Writes the version into the file as PIC and NRF version, keeping every other line.
        /// </summary>
        internal void WriteFirmwareVersion(Version version)
        {
            using (var stream = new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                List<string> lines = new StreamReader(stream).ReadToEnd()
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
                if (lines.Last() == "")
                    lines.RemoveAt(lines.Count - 1);
                foreach (string key in new[] { "pic", "nrf" })
                {
                    int index = lines.FindIndex(line => LineKey(line) == key);
                    if (index < 0)
                        lines.Add(key + "=" + version);
                    else
                        lines[index] = key + "=" + version;
                }

                byte[] text = Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n");
                stream.SetLength(0);
                stream.Position = 0;
                stream.Write(text, 0, text.Length);
                _keys = ReadKeys(lines);
            }
        }

        private string Key(string key)
        {
            string value;
            return _keys.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, string> ReadKeys(IEnumerable<string> lines)
        {
            var keys = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                string key = LineKey(line);
                if (key != null)
                    keys[key] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return keys;
        }

        /// <summary>
        /// The key of a "key=value" line; null for comments and other lines.
        /// </summary>
        private static string LineKey(string line)
        {
            string trimmed = line.Trim();
            int equals = trimmed.IndexOf('=');
            return trimmed.StartsWith("#") || equals <= 0 ? null : trimmed.Substring(0, equals).Trim().ToLowerInvariant();
        }

        private static Version ParseVersion(string text)
        {
            Version version;
            return Version.TryParse(text, out version) ? version : null;
        }
    }

    /// <summary>
    /// Updates the dongle from a .upd manifest.
    /// </summary>
    public class Firmware : IFirmware
    {
        /// <summary>
        /// Progress steps of one update and the time each takes.
        /// </summary>
        private const int Steps = 20;
        private static readonly TimeSpan StepTime = TimeSpan.FromMilliseconds(50);

        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// Lets DoUpdate install a version lower than the dongle's.
        /// </summary>
        public bool AllowDowngrade { get; set; }

        internal Firmware(DeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
        }

        /// <summary>
        /// True when the manifest holds a newer version than the dongle's PIC firmware.
        /// </summary>
        public bool ShouldUpdateTo(string updFilename)
        {
            Version version = FirmwareHelpers.VerifyGetUpdateVersion(updFilename);
            return version != null && version > _deviceInfo.FirmwareVersionNumber;
        }

        public void DoUpdate(string updFilename, UpdateProgressCallback updateCallback)
        {
            Version version = FirmwareHelpers.VerifyGetUpdateVersion(updFilename);
            if (version == null)
                throw new InvalidDataException("Invalid UPD manifest: " + updFilename);
            if (version < _deviceInfo.FirmwareVersionNumber && !AllowDowngrade)
                throw new InvalidOperationException("Downgrade not allowed");

            int percentage = 0;
            for (int step = 0; step < Steps; step++)
            {
                percentage = step * 100 / Steps;
                updateCallback?.Invoke(percentage, 0);
                Thread.Sleep(StepTime);
            }
            try
            {
                _deviceInfo.WriteFirmwareVersion(version);
            }
            catch (Exception)
            {
                // The dongle's file is gone or held elsewhere.
                updateCallback?.Invoke(percentage, -1);
                throw;
            }
            updateCallback?.Invoke(100, 1);
        }
    }
}
