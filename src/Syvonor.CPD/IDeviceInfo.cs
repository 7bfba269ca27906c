/*
 * Read-only descriptions of an attached device: IDeviceInfo exposes firmware, serial number,
 * versions and electronic label data, along with a nested IPicInfo.
 */
using System;
using System.Collections.Generic;

namespace Syvonor.CPD
{
    public interface IPicInfo : IEquatable<IPicInfo>
    {
        Version Version { get; }
        string FirmwareName { get; }
        bool IsBle { get; }
        string AirLinkTypeString { get; }
    }

    public interface IDeviceInfo : IDisposable
    {
        IFirmware Firmware { get; }

        string FirmwareVersion { get; }

        Version FirmwareVersionNumber { get; }

        string SerialNumber { get; }

        string DeviceTypeName { get; }

        bool IsBle { get; }

        bool IsInvalid { get; }

        bool IsElectronicLabelAvailable { get; }

        IElectronicLabelCollection ElectronicLabel { get; }

        string DetailedVersion { get; }

        Version NrfVersion { get; }

        IPicInfo PicInfo { get; }

        void Invalidate();
    }

    /// <summary>
    /// Besides enumerating its strings, the label collection exposes named Model, Fcc and Ic
    /// entries and a format version.
    /// </summary>
    public interface IElectronicLabelCollection : IReadOnlyCollection<string>
    {
        string Model { get; }
        string Fcc { get; }
        string Ic { get; }
        ushort EccFormatVersion { get; }
    }
}
