using System;
using Syvonor.CPD.Internal;
using Syvonor.NoahLink;

namespace Syvonor.CPD
{
    /// <summary>
    /// The PIC firmware version and name read from the adapter; PicVersionInfo decides the adapter
    /// family, and only an AirLink2 name with major version 2 or later counts as BLE.
    /// </summary>
    public class PicInfo : PicVersionInfo, IPicInfoEx
    {
        public PicInfo(Version version, string firmwareName) : base(version, firmwareName)
        {
        }

        public bool IsBle => IsAirlink2Ble;

        public bool Equals(IPicInfo other)
        {
            return Equals((object)other);
        }
    }
}
