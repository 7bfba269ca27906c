/*
 * Builds a StandardUsbDevice for the given path, using the shared USB read and write pipe
 * timeouts.
 */
using Syvonor.Core.Device;
using Syvonor.Device.USB;

namespace Syvonor.CPD
{
    internal class UsbDeviceFactory : IUsbDeviceFactory
    {
        public IDevice CreateUsbDevice(string devicePath, int index)
        {
            return new StandardUsbDevice(devicePath, CpdInternalConsts.Device.UsbReadPipeTimeout, CpdInternalConsts.Device.UsbWritePipeTimeout);
        }
    }
}
