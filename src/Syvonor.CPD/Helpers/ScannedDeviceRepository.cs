/*
 * Holds the devices found by the current scan, keyed by advertised address, and creates a device
 * the first time an address is reported. All map access goes through _foundDeviceLock. Each device
 * ever created is also kept in _allTimeDevices, so ClearDeviceLists and Dispose can dispose them
 * all, even those no longer in the map. PrepareScan must be called before reports arrive, because
 * it stores the controller that new devices are created with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syvonor.Communication;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.CPD.Internal;
using Syvonor.CPD.Device;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.CPD.Helpers
{
	/// <summary>
	/// Synchronized access to Scanned devices and device factory.
	/// </summary>
	internal sealed class ScannedDeviceRepository : IDisposable
	{
		private readonly ICpdInternalFactory _internalFactory;
		private readonly Dictionary<Address, BleDevice> _scannedDevices;
		/// <summary>
		/// Holds every device ever created, including ones already removed from _scannedDevices, so
		/// that a full clear disposes them all.
		/// </summary>
		private readonly List<BleDevice> _allTimeDevices;
		private readonly object _foundDeviceLock;
		private readonly Random _rnd;
		private IBleHostController _controller;

		private static ILogger Logger => LogManager.GetLogger<ScannedDeviceRepository>();

		public Dictionary<Address, BleDevice>.ValueCollection ScannedDevices => _scannedDevices.Values;

		public BleDevice[] GetDevices()
		{
			lock (_foundDeviceLock)
			{
				return _scannedDevices.Values.ToArray();
			}
		}

		public ScannedDeviceRepository(ICpdInternalFactory internalFactory)
		{
			_internalFactory = internalFactory ?? throw new ArgumentNullException(nameof(internalFactory));
			_foundDeviceLock = new object();
			_rnd = new Random();
			_scannedDevices = new Dictionary<Address, BleDevice>();
			_allTimeDevices = new List<BleDevice>(100);
		}

		/// <summary>
		/// Between scans, only devices that are not connected are dropped, and nothing is disposed
		/// here.
		/// </summary>
		public void PrepareScan(IBleHostController controller)
		{
			_controller = controller;
			ClearDeviceList(_scannedDevices, false);
		}

		public int CreateGetNextDeviceId()
		{
			return _rnd.Next();
		}

		public ScannedDeviceUpdateEventArgs UpdateDeviceScanInfo(LeExtendedAdvertisingReport report)
		{
			if (report == null)
			{
				throw new ArgumentNullException(nameof(report));
			}

			lock (_foundDeviceLock)
			{
				var reportAddress = report.Address;

				BleDevice foundDevice;

				// A report from an already connected device leaves its values untouched and is
				// returned with a false flag. Reports from known or new scanned devices return
				// true.
				var connectedDevice = TryResolveConnectedDevice(reportAddress);
				if (connectedDevice != null)
				{
					foundDevice = connectedDevice;
					return new ScannedDeviceUpdateEventArgs(false, foundDevice, _internalFactory.CpdInstance);
				}

				if (_scannedDevices.TryGetValue(reportAddress, out foundDevice))
				{
					foundDevice.UpdateValues(report);
					return new ScannedDeviceUpdateEventArgs(true, foundDevice, _internalFactory.CpdInstance);
				}

				foundDevice = _internalFactory.CreateBleDevice(_controller, report, CreateGetNextDeviceId());
				_scannedDevices[reportAddress] = foundDevice;
				_allTimeDevices.Add(foundDevice);
				return new ScannedDeviceUpdateEventArgs(true, foundDevice, _internalFactory.CpdInstance);
			}
		}

		private BleDevice TryResolveConnectedDevice(Address address)
		{
			var connectedDevices = _internalFactory.CpdInstance.DeviceAccess.GetConnectedDevices();
			foreach (var connectedDevice in connectedDevices)
			{
				// See also SignalLink.cs
				if (connectedDevice.SecurityManager.DeviceIdentity != null && connectedDevice.SecurityManager.DeviceIdentity.Address.AddressValue == address.AddressValue)
				{
					return (BleDevice)connectedDevice;
				}
			}
			return null;
		}

		public void ClearDeviceLists()
		{
			ClearDeviceList(_scannedDevices, true);
		}

		public void RemoveItem(BleDevice device)
		{
			lock (_foundDeviceLock)
			{
				// Removes the device only from the current map; it stays in _allTimeDevices until
				// ClearDeviceLists disposes it.
				_scannedDevices.Remove(device.ActualAddress);
			}
		}

		/// <summary>
		/// Keys are collected first and removed afterwards, because a dictionary cannot be changed
		/// while it is being enumerated. With disposeAll, one device failing to dispose is logged
		/// as a warning and the rest are still disposed.
		/// </summary>
		private void ClearDeviceList(IDictionary<Address, BleDevice> deviceList, bool disposeAll)
		{
			var toRemoves = new List<Address>(deviceList.Count);

			lock (_foundDeviceLock)
			{
				foreach (var pair in deviceList)
				{
					if (disposeAll || !pair.Value.IsConnected)
					{
						toRemoves.Add(pair.Key);
					}
				}

				foreach (var toRemove in toRemoves)
				{
					deviceList.Remove(toRemove);
				}

				if (disposeAll)
				{
					foreach (var foundDevice in _allTimeDevices)
					{
						try
						{
							foundDevice.Dispose();
						}
						catch (Exception ex)
						{
							Logger.Warn(ex, "Error disposing BleDevice: {0}", foundDevice);
						}
					}
					_allTimeDevices.Clear();
				}
			}
		}

		public void Dispose()
		{
			ClearDeviceLists();
		}
	}
}
