using Syvonor.CPD.Device;
using Syvonor.Domain;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Syvonor.CPD.GATT
{
	/// <summary>
	/// Keeps at most one device per address; a concurrent dictionary lets connection callbacks add
	/// and remove devices while other threads enumerate them.
	/// </summary>
	public class DeviceAccess : IDeviceAccess
	{
		private ConcurrentDictionary<Address, IBleDevice> _connectedDevices;

		public DeviceAccess()
		{
			_connectedDevices = new ConcurrentDictionary<Address, IBleDevice>();
		}

		public virtual IEnumerable<IBleDevice> GetConnectedDevices()
		{
			// Returns a live view of the dictionary, so callers can see devices added or removed
			// while they enumerate.
			return _connectedDevices.Values;
		}

		/// <summary>
		/// Adds the specified device, replacing any device with the same address.
		/// </summary>
		/// <param name="device">The device.</param>
		public virtual void AddDevice(IBleDevice device)
		{
			_connectedDevices.AddOrUpdate(device.ActualAddress, k => device, (k, v) => device);
		}

		/// <summary>
		/// Removes a device.
		/// </summary>
		/// <param name="device">The device.</param>
		public virtual bool RemoveDevice(IBleDevice device)
		{
			IBleDevice removedDevice = null;
			// Removes by address, so any device stored under the same address is removed, not only
			// this instance.
			return _connectedDevices.TryRemove(device.ActualAddress, out removedDevice);
		}

		public virtual bool TryGetValue(Address address, out IBleDevice device)
		{
			return _connectedDevices.TryGetValue(address, out device);
		}
	}
}
