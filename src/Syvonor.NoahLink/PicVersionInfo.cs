using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.NoahLink
{
    /// <summary>
    /// Equality compares Version and the exact FirmwareName with case. The type checks below ignore
    /// case.
    /// </summary>
    public class PicVersionInfo
    {
        public Version Version { get; private set; }

        public string FirmwareName { get; private set; }

        public bool IsAirlink1
        {
            // Must match the whole name, ignoring case.
            get { return FirmwareName.Equals("Hearing AirLink", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsAirlink2
        {
            // Any name starting with this prefix counts, in any case.
            get { return FirmwareName.StartsWith("AirLink2", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsAirlink2Ble
        {
            // Version 2.0 or later counts as BLE. Any 1.x version does not.
            get { return IsAirlink2 && Version.Major > 1; } // Current BLE firmware != current LA2 FW previous to BLE
        }

        public string AirLinkTypeString
        {
            // IsAirlink2Ble is tested before IsAirlink2 because every BLE unit also satisfies
            // IsAirlink2.
            get { return IsAirlink1 ? "AirLink 1 (no BLE)"  : IsAirlink2Ble ? "AirLink 2 BLE" : IsAirlink2 ? "AirLink 2 (no BLE)" : "unknown"; }
        }

        public string AirLinkTypeName
        {
            get { return IsAirlink1 ? "AirLink 1" : IsAirlink2Ble ? "NoahLINK Wireless" : IsAirlink2 ? "AirLink 2 (legacy)" : "unknown"; }
        }

        /// <summary>
        /// Both arguments are required, so the properties above never see null.
        /// </summary>
        public PicVersionInfo(Version version, string firmwareName)
        {
            if (version == null) throw new ArgumentNullException("version");
            Version = version;            
            FirmwareName = firmwareName ?? throw new ArgumentNullException("firmwareName");
        }

        protected bool Equals(PicVersionInfo other)
        {
            return other != null && Equals(Version, other.Version) &&
                   string.Equals(FirmwareName, other.FirmwareName);
        }
        
        /// <summary>
        ///     Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        ///     true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact runtime type, so a derived instance never equals a base instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((PicVersionInfo)obj);
        }

        /// <summary>
        ///     Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        ///     A hash code for the current <see cref="T:System.Object" />.
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((Version != null ? Version.GetHashCode() : 0) * 397) ^
                       (FirmwareName != null ? FirmwareName.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// Static object.Equals handles null on either side before it reaches the override.
        /// </summary>
        public static bool operator ==(PicVersionInfo left, PicVersionInfo right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(PicVersionInfo left, PicVersionInfo right)
        {
            return !Equals(left, right);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("PIC Version: {0}, FirmwareName: {1}, Airlink Type: {2}", Version, FirmwareName,
                                 AirLinkTypeString);
        }
    }
}
