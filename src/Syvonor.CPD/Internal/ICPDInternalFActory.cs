using Syvonor.Communication;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.CPD.Device;
using Syvonor.Domain;

#nullable enable

namespace Syvonor.CPD.Internal
{
    /// <summary>
    /// Can create BleDevice objects.  Used internally.
    /// </summary>
    internal interface ICpdInternalFactory
    {
        /// <summary>
        /// Creates a device from an advertising report.
        /// </summary>
        BleDevice CreateBleDevice(IBleHostController controller, LeExtendedAdvertisingReport report, int deviceId);
        /// <summary>
        /// Creates a device from an address alone, with no advertising data.
        /// </summary>
        BleDevice CreateBleDevice(IBleHostController controller, Address address, int deviceId);
        /// <summary>
        /// Creates a device from an existing device object.
        /// </summary>
        BleDevice CreateBleDevice(BleDevice bleDevice);

        /// <summary>
        /// Provides public access to ICPDevice interface.
        /// </summary>
        ICPDevice CpdInstance { get; }
    }
}
