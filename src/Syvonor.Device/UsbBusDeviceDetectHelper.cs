using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Syvonor.Core;
using Syvonor.Logging;

namespace Syvonor.Device
{
    /// <summary>
    /// Finds the device paths of the attached NoahLINK Wireless dongles (VID 0x16F0, PID 0x0003)
    /// through SetupAPI, or the stand-in dongle files when the CPD_STANDIN setting is set.
    /// </summary>
    public class UsbBusDeviceDetectHelper
    {
        /// <summary>
        /// Environment variable naming a folder whose *.dongle files stand in for attached dongles.
        /// </summary>
        internal const string StandInVariable = "CPD_STANDIN";

        private const string StandInFilePattern = "*.dongle";
        private const int NoahLinkWirelessVid = 0x16F0;
        private const int NoahLinkWirelessPid = 0x0003;

        /// <summary>
        /// GUID_DEVINTERFACE_USB_DEVICE: every attached USB device exposes this interface.
        /// </summary>
        private static readonly Guid UsbDeviceInterfaceGuid = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        private static ILogger Logger => LogManager.GetLogger<UsbBusDeviceDetectHelper>();

        /// <summary>
        /// Lists the device paths of the attached dongles; with throwIfNoneFound an empty result
        /// throws DidNotFindNoNoahLINKWirelessException.
        /// </summary>
        public IList<string> FindDevicePaths(bool throwIfNoneFound)
        {
            var standInFolder = Environment.GetEnvironmentVariable(StandInVariable);
            var devicePaths = string.IsNullOrEmpty(standInFolder)
                ? FindUsbDevicePaths()
                : FindStandInDevicePaths(standInFolder);

            Logger.Debug("FindDevicePaths: {0} found{1}", devicePaths.Count, string.Concat(devicePaths.Select(p => "\r\n " + p)));

            if (devicePaths.Count == 0 && throwIfNoneFound)
            {
                throw new DidNotFindNoNoahLINKWirelessException("Cannot find NoahLINK Wireless");
            }

            return devicePaths;
        }

        /// <summary>
        /// The device path of the only attached dongle; none or more than one throws.
        /// </summary>
        public string FindExactlyOneDevice()
        {
            var devicePaths = FindDevicePaths(true);

            if (devicePaths.Count > 1)
            {
                throw new MoreThanOneNoahLINKWirelessException($"More than one NoahLINK Wireless found ({devicePaths.Count})");
            }

            return devicePaths[0];
        }

        private static IList<string> FindStandInDevicePaths(string folder)
        {
            try
            {
                return Directory.GetFiles(folder, StandInFilePattern).OrderBy(p => p, StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new NoahLinkDetectionException($"Cannot list the stand-in dongles in '{folder}': {ex.Message}", ex);
            }
        }

        private static IList<string> FindUsbDevicePaths()
        {
            var vidPid = $"vid_{NoahLinkWirelessVid:x4}&pid_{NoahLinkWirelessPid:x4}";
            var devicePaths = new List<string>();
            var interfaceGuid = UsbDeviceInterfaceGuid;

            var deviceInfoSet = NativeMethods.SetupDiGetClassDevs(
                ref interfaceGuid,
                null,
                IntPtr.Zero,
                NativeMethods.DiGetClassFlags.DIGCF_PRESENT | NativeMethods.DiGetClassFlags.DIGCF_DEVICEINTERFACE);

            if (deviceInfoSet == InvalidHandleValue)
            {
                throw new NoahLinkDetectionException("SetupDiGetClassDevs failed: " + Win32Helpers.GetLastWin32ErrorMessage());
            }

            try
            {
                var interfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);

                for (int index = 0; NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref interfaceGuid, index, ref interfaceData); index++)
                {
                    var devicePath = GetDevicePath(deviceInfoSet, ref interfaceData);

                    if (devicePath.IndexOf(vidPid, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        devicePaths.Add(devicePath);
                    }
                }

                var lastError = Marshal.GetLastWin32Error();
                if (lastError != (int)Win32Error.ERROR_NO_MORE_ITEMS)
                {
                    throw new NoahLinkDetectionException("SetupDiEnumDeviceInterfaces failed: " + Win32Helpers.GetLastWin32ErrorMessage(lastError));
                }
            }
            finally
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            return devicePaths;
        }

        private static string GetDevicePath(IntPtr deviceInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA interfaceData)
        {
            // The first call only asks for the size of the detail data.
            NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out var requiredSize, IntPtr.Zero);

            var detailData = Marshal.AllocHGlobal(requiredSize);
            try
            {
                // cbSize is that of the fixed part: a DWORD and one WCHAR, padded to 8 bytes on
                // 64-bit and packed to 6 on 32-bit.
                Marshal.WriteInt32(detailData, IntPtr.Size == 8 ? 8 : 6);

                if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detailData, requiredSize, out _, IntPtr.Zero))
                {
                    throw new NoahLinkDetectionException("SetupDiGetDeviceInterfaceDetail failed: " + Win32Helpers.GetLastWin32ErrorMessage());
                }

                return Marshal.PtrToStringUni(detailData + sizeof(int));
            }
            finally
            {
                Marshal.FreeHGlobal(detailData);
            }
        }
    }
}
