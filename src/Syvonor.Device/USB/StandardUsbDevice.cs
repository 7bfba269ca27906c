using System;
using Syvonor.Core.Device;
using Syvonor.Logging;

namespace Syvonor.Device.USB
{
    /// <summary>
    /// The dongle as the library talks to it: 64-byte transfers in both directions over a
    /// WinUsbDevice, or over the stand-in dongle when the CPD_STANDIN setting is set.
    /// </summary>
    public class StandardUsbDevice : BufferedDevice<IDevice>
    {
        private const int TransferSize = 64;

        /// <summary>
        /// Loaded by name, so the library has no reference to the stand-in's assembly.
        /// </summary>
        private const string StandInTypeName = "Syvonor.DongleStandIn.StandInDongle, Syvonor.DongleStandIn";

        private static ILogger Logger => LogManager.GetLogger<StandardUsbDevice>();

        public StandardUsbDevice(string devicePath, TimeSpan readTimeout, TimeSpan writeTimeout)
            : base(CreateBaseDevice(devicePath, readTimeout, writeTimeout), TransferSize, TransferSize)
        {
        }

        private static IDevice CreateBaseDevice(string devicePath, TimeSpan readTimeout, TimeSpan writeTimeout)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(UsbBusDeviceDetectHelper.StandInVariable)))
            {
                return new WinUsbDevice(devicePath, readTimeout, writeTimeout);
            }

            Logger.Debug("{0} is set: opening the stand-in dongle {1}", UsbBusDeviceDetectHelper.StandInVariable, devicePath);
            var standInType = Type.GetType(StandInTypeName, true);
            return (IDevice)Activator.CreateInstance(standInType, devicePath, readTimeout, writeTimeout);
        }
    }
}
