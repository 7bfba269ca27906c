/*
 * Factory contract that checks an enumerated device, builds a Nibelung factory for a device with
 * given options, and makes an extender from such a factory and a host.
 */
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Device;
using Syvonor.CPD.Factory;
using Syvonor.CPD.Internal;

#nullable enable

namespace Syvonor.CPD.Factory
{
    public interface ICPDNibelungFactory
    {
        public Task<ValidateDeviceResult> ValidateEnumeratedDeviceAsync(IEnumeratedDevice enumeratedDevice, CancellationToken cancellationToken);

        INibelungAbstractFactory GetNibelungFactory(IDevice device, NibelungOptions options);
        
        ICPDExtender CreateExtender(INibelungAbstractFactory factory, ICPDExenderHost host);
    }
    /// <summary>
    /// The verdict from ValidateEnumeratedDeviceAsync: valid, not a BLE device, or firmware too old
    /// or mismatched.
    /// </summary>
    public enum ValidateDeviceResult
    {
        IsValid,

        NonBleDevice,

        FirmwareTooOld,

        FirmwareMismatch
    }
}
