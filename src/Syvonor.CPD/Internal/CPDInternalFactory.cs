/*
 * Creates BleDevice objects that all share the CPDevice passed to the constructor, built from an
 * advertising report, from an address, or from an existing BleDevice, and exposes that same
 * CPDevice as CpdInstance.
 */
using System;
using System.Diagnostics;
using Syvonor.Communication;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.CPD.Device;
using Syvonor.Domain;

namespace Syvonor.CPD.Internal
{
    internal class CpdInternalFactory : ICpdInternalFactory
    {
        private readonly CPDevice _cpDevice;

        public ICPDevice CpdInstance
        {
            [DebuggerStepThrough]
            get { return _cpDevice; }
        }

        public CpdInternalFactory(CPDevice cpDevice)
        {
            // A null device throws at construction, so every BleDevice created here receives a
            // non-null CPDevice.
            _cpDevice = cpDevice ?? throw new ArgumentNullException(nameof(cpDevice));
        }

        /// <summary>
        /// The deviceId is passed through unchanged, and the factory keeps no record of the devices
        /// it creates.
        /// </summary>
        public BleDevice CreateBleDevice(IBleHostController controller,
                                         LeExtendedAdvertisingReport report,
                                         int deviceId)
        {
            return new BleDevice(_cpDevice, controller, report, deviceId);
        }

        public BleDevice CreateBleDevice(IBleHostController controller,
                                         Address address,
                                         int deviceId)
        {
            return new BleDevice(_cpDevice, controller, address, deviceId);
        }

        public BleDevice CreateBleDevice(BleDevice bleDevice)
        {
            return new BleDevice(_cpDevice, bleDevice);
        }
    }
}
