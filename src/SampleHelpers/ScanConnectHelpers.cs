/*
 * Scans for BLE devices through an ICPDevice, lets the console user pick one or several, and
 * optionally connects to the pick. The interactive paths start a scan, poll every 200 ms until the
 * period ends or a key is pressed, and stop the scan. They then hand the scanned list to a
 * SimpleMenu prompt. ScanForDeviceAsync instead matches an address or name during the scan without
 * a menu. Each scan attaches OnDeviceFound to print scan updates and detaches it before returning
 * normally. The static scannedDevicesCounter is state shared by every ScanForDeviceAsync call.
 */
namespace SampleHelpers
{
    using Syvonor.CPD;
    using Syvonor.CPD.Device;
    using Syvonor.Communication.Base;
    using Syvonor.Communication.Base.HCI.LeConnect;
    using Syvonor.Domain.DataTypes;
    using Syvonor.GATT.Domain;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public static class ScanConnectHelpers
    {
        /// <summary>
        /// Used by the overloads that take no timeout: one minute of scanning with no cancellation.
        /// </summary>
        private static readonly TimeSpan DefaultScanTimeOut = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Shared across polls within a ScanForDeviceAsync call so that polls skip devices already
        /// checked; it is reset to zero when each scan starts and when a match is found.
        /// </summary>
        private static int scannedDevicesCounter = 0;

        public static async Task<IBleDevice> ScanAndConnectToDeviceAsync(ICPDevice cpd,
                                                                         AsyncEventHandler<DisconnectEventArgs> onDisconnect = null,
                                                                         bool ignoreWithoutName = false)
        {
            return await ScanAndConnectToDeviceAsync(cpd, DefaultScanTimeOut, onDisconnect, ignoreWithoutName, CancellationToken.None);
        }

        /// <summary>
        /// Returns null when the user picks no device. Otherwise it connects and then negotiates an
        /// MTU of 512, in that order. The connect arguments match ConnectWithDefaultParametersAsync
        /// except the fifth, which is 500 here instead of 1000.
        /// </summary>
        public static async Task<IBleDevice> ScanAndConnectToDeviceAsync(ICPDevice cpd, TimeSpan timeout,
                                                                         AsyncEventHandler<DisconnectEventArgs> onDisconnect = null,
                                                                         bool ignoreWithoutName = false,
                                                                         CancellationToken cancellationToken = default(CancellationToken))
        {
            var device = await ScanForAndSelectDeviceAsync(cpd, timeout, ignoreWithoutName, cancellationToken);

            if (device != null)
            {
                // The handler is attached before ConnectAsync and is not removed by this class, so
                // it stays on the returned device.
                if (onDisconnect != null)
                    device.OnDisconnect += onDisconnect;

                Console.WriteLine("Connecting to Device...");
                await device.ConnectAsync(
                    30,
                    60,
                    0,
                    true,
                    500,
                    cancellationToken,
                    default(LeExtendedConnectFilterPolicy),
                    false
                );

                await device.NegotiateMTUAsync(512, cancellationToken);

                return device;
            }

            return null;
        }

        public static async Task<IBleDevice[]> FindDevicesToConnectToAsync(ICPDevice cpd, int maxDevices, CancellationToken cancellationToken)
        {
            if (cpd == null) throw new ArgumentNullException("cpd");

            // Because the period is WaitIndefinitely, waitPeriods becomes int.MaxValue steps of
            // 200 ms, so in practice only a key press ends the scan. StartScanningAsync is called
            // here without a timeout.
            var scanPeriod = CpdConsts.WaitIndefinitely;

            Console.WriteLine("Start Scanning {0} - Press any key to abort scan:",
                scanPeriod == CpdConsts.WaitIndefinitely ? "..Forever.." : scanPeriod.ToString());

            cpd.OnScannedDevicesUpdates += OnDeviceFound;
            await cpd.StartScanningAsync(true, cancellationToken);

            var waitPeriods = scanPeriod == CpdConsts.WaitIndefinitely ? int.MaxValue : scanPeriod.TotalMilliseconds / 200;

            for (int i = 0; i < waitPeriods; i++)
            {
                Thread.Sleep(200);
                if (Console.KeyAvailable)
                {
                    // Reading the key consumes it, so the press is not left in the input buffer.
                    Console.ReadKey();
                    Console.WriteLine("Aborting scan!\n");
                    break;
                }
            }

            Console.WriteLine("Stopping Scanning");
            await cpd.StopScanningAsync(cancellationToken);

            var devices = new List<IBleDevice>();
            // Each round offers only the scanned devices not yet added, compared with default
            // equality through Except. Choosing nothing from the menu discards the whole
            // selection, and the method returns null. For example, with three devices scanned and
            // maxDevices 2, the first menu lists three. A yes answer brings a menu of the two
            // left, and the second pick ends the loop.
            do
            {
                var devicesAvailable = cpd.ScannedDevices.Except(devices).ToList();
                var devicesAvailableStrings = devicesAvailable.Select(r => $"{r}").ToList();
                if (!devicesAvailableStrings.Any()) break;

                var choice = SimpleMenu.UserMenu(devicesAvailableStrings, "Devices found");
                Console.WriteLine();

                if (choice == null)
                {
                    devices = null;
                    break;
                }

                var index = choice.Value;
                var device = devicesAvailable[index];

                Console.WriteLine("Adding {0}", device);

                devices.Add(device);

                // If only one device was available before the pick, nothing is left to offer, so
                // the loop ends without asking.
                var listNowEmpty = devicesAvailable.Count <= 1;
                if (listNowEmpty || devices.Count >= maxDevices) break;

            } while (SimpleMenu.GetYesNo($"{devices.Count} device(s) added.\nAdd another device to the test ?"));

            cpd.OnScannedDevicesUpdates -= OnDeviceFound;
            // Null after a cancelled menu; an empty array when no device was scanned.
            return @devices?.ToArray();
        }


        //--------------------------------------------------------------------------

        public static async Task<IBleDevice> ScanForAndSelectDeviceAsync(ICPDevice cpd, bool ignoreWithoutName = false)
        {
            return await ScanForAndSelectDeviceAsync(cpd, DefaultScanTimeOut, ignoreWithoutName, CancellationToken.None);
        }

        public static async Task<IBleDevice> ScanForAndSelectDeviceAsync(ICPDevice cpd, TimeSpan timeout,
                                                                         bool ignoreWithoutName = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            Console.WriteLine("Start Scanning {0} - Press any key to abort scan:", timeout);

            cpd.OnScannedDevicesUpdates += OnDeviceFound;

            await cpd.StartScanningAsync(true, timeout, cancellationToken);

            // Gives the number of 200 ms polls, which can be fractional. For a 1100 ms timeout it
            // is 5.5, so the loop runs for i from 0 to 5: six polls, or 1.2 s.
            var waitPeriods = timeout.TotalMilliseconds / 200.0;

            for (int i = 0; i < waitPeriods; i++)
            {
                Thread.Sleep(200);
                if (Console.KeyAvailable)
                {
                    Console.ReadKey();
                    Console.WriteLine("\nAborting scan!\n");
                    break;
                }
            }

            await cpd.StopScanningAsync(cancellationToken);
            cpd.OnScannedDevicesUpdates -= OnDeviceFound;

            // Each scanned device's name is awaited in turn, and only devices with a non-null name
            // reach the menu. If none has a name, SelectDevice returns null without showing a
            // menu.
            if (ignoreWithoutName)
            {
                var devices = new List<IBleDevice>();

                foreach (var device in cpd.ScannedDevices)
                {
                    if (await device.DeviceNameAsync(cancellationToken) != null)
                    {
                        devices.Add(device);
                    }
                }

                return SelectDevice(devices);
            }

            return SelectDevice(cpd.ScannedDevices);
        }

        public static async Task ConnectWithDefaultParametersAsync(IBleDevice device,
                                                                   AsyncEventHandler<DisconnectEventArgs> onDisconnect = null,
                                                                   CancellationToken cancellationToken = default(CancellationToken))
        {
            Console.WriteLine("Connecting to Device...");

            if (onDisconnect != null)
                device.OnDisconnect += onDisconnect;

            // Connects only; unlike ScanAndConnectToDeviceAsync, it negotiates no MTU afterwards.
            await device.ConnectAsync(30, 60, 0, true, 1000, cancellationToken, default(LeExtendedConnectFilterPolicy), false);
        }

        public static IBleDevice SelectDevice(IEnumerable<IBleDevice> devices)
        {
            // The sequence is materialised once, so the index the menu returns refers to the same
            // list that was displayed. An empty list or a cancelled menu gives null.
            var devicesCollection = devices.ToList();

            if (devicesCollection.Any())
            {
                var choice = SimpleMenu.UserMenu(devicesCollection.Select(r => $"{r}").ToList(), "Devices found");

                Console.WriteLine();

                if (choice != null)
                {
                    var index = choice.Value;
                    var device = devicesCollection[index];
                    return device;
                }
            }

            return null;
        }

        private static async Task OnDeviceFound(object sender, ScannedDeviceUpdateEventArgs e, CancellationToken cancellationToken)
        {
            var bleDevice = e.BleDevice;
            using (new ConsoleHelpers.ColoredSection(ConsoleColor.White))
            {
                // The name and the RSSI are both awaited inside the white section, so the color
                // stays set across those awaits. The address is left-aligned in a 20-character
                // field and the RSSI right-aligned in a 4-character field.
                var deviceName = await bleDevice.DeviceNameAsync(cancellationToken) ?? "<unknown>";
                var address = bleDevice.Address ?? "<unknown address>";
                Console.WriteLine("Device added  : {0,-20}, RSSI: {1,4}, Device Name '{2}', Added: {3}",
                                    address,
                                    await bleDevice.GetRSSIAsync(),
                                    deviceName,
                                    e.Added);
            }
        }
        /*---------------------------------------------------------------------------------*/

        public static async Task<IBleDevice> ScanForDeviceAsync(ICPDevice cpd, string deviceName = null, string deviceAddrress = null,
                                                                AsyncEventHandler<DisconnectEventArgs> onDisconnect = null)
        {
            return await ScanForDeviceAsync(cpd, DefaultScanTimeOut, deviceName, deviceAddrress, onDisconnect, CancellationToken.None);
        }

        /// <summary>
        /// Polls the scan list every 200 ms for the first device whose Address matches. When no
        /// address is given, it looks for the first device whose name equals deviceName exactly.
        /// With neither given nothing can match, and null is returned after the full timeout.
        /// Unlike the menu paths, this loop has no key-press abort.
        /// </summary>
        public static async Task<IBleDevice> ScanForDeviceAsync(ICPDevice cpd, TimeSpan timeout,
                                                                string deviceName = null, string deviceAddrress = null,
                                                                AsyncEventHandler<DisconnectEventArgs> onDisconnect = null,
                                                                CancellationToken cancellationToken = default(CancellationToken))
        {
            Console.WriteLine("Start Scanning {0}. Looking for: {1}", timeout, deviceName);

            cpd.OnScannedDevicesUpdates += OnDeviceFound;

            IBleDevice device = null;
            scannedDevicesCounter = 0;
            await cpd.StartScanningAsync(true, timeout, cancellationToken);

            var waitPeriods = timeout.TotalMilliseconds / 200.0;

            for (int i = 0; i < waitPeriods; i++)
            {
                Thread.Sleep(200);
                if (deviceAddrress != null)
                {
                    // The counter resumes where the previous poll stopped, so each device is
                    // checked once across polls. The break skips the increment, which leaves the
                    // counter pointing at the match.
                    for (; scannedDevicesCounter < cpd.ScannedDevices.Count; scannedDevicesCounter++)
                    {
                        if (cpd.ScannedDevices[scannedDevicesCounter].Address == deviceAddrress)
                        {
                            device = cpd.ScannedDevices[scannedDevicesCounter];
                            break;
                        }
                    }
                }
                else if (deviceName != null)
                {
                    for (; scannedDevicesCounter < cpd.ScannedDevices.Count; scannedDevicesCounter++)
                    {
                        if (await cpd.ScannedDevices[scannedDevicesCounter].DeviceNameAsync(cancellationToken) == deviceName)
                        {
                            device = cpd.ScannedDevices[scannedDevicesCounter];
                            break;
                        }
                    }
                }

                if (device != null)
                {
                    Console.WriteLine("\nAborting scan!\n");
                    // Scanning is stopped here only on a match. With no match, the scan was
                    // started with the same timeout and this method does not stop it.
                    await cpd.StopScanningAsync(cancellationToken);

                    scannedDevicesCounter = 0;
                    break;
                }
            }

            cpd.OnScannedDevicesUpdates -= OnDeviceFound;

            return device;
        }
    }
}
