using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syvonor.CPD.Device;
using Syvonor.Domain;

namespace Syvonor.CPD
{
  /// <summary>
  /// A collection of devices that are known to the CPD
  /// </summary>
  public sealed class DeviceCollection : IReadOnlyCollection<IBleDevice>
  {
    /// <summary>
    /// A live view of the owner's dictionary, not a copy, so adds and removes made by the owner
    /// show here straight away.
    /// </summary>
    private readonly Dictionary<Address, BleDevice>.ValueCollection _values;

    private readonly Action _clearCollectionCallback;

    private readonly Action<BleDevice> _deleteSingleRecordCallback;

    /// <summary>
    /// Prepares a new instance of this collection
    /// </summary>
    internal DeviceCollection(Dictionary<Address, BleDevice>.ValueCollection values, Action clearCollectionCallback, Action<BleDevice> deleteSingleRecordCallback)
    {
      _values = values;
      _clearCollectionCallback = clearCollectionCallback;
      _deleteSingleRecordCallback = deleteSingleRecordCallback;
    }

    /// <summary>
    /// Returns the device with the given name.
    /// </summary>
    /// <param name="deviceName">The name of the device to return</param>
    /// <returns>The device with the given name if found otherwise null.</returns>
    public IBleDevice this[string deviceName]
    {
      get
      {
        if (deviceName == null)
          throw new System.ArgumentNullException(nameof(deviceName));

        // Linear search that returns the first exact, case-sensitive name match, or null. Names
        // are not unique keys here.
        return System.Linq.Enumerable.FirstOrDefault(_values, d => d.DeviceName == deviceName);
      }
    }

    /// <summary>
    /// Negative indexes are rejected here; an index at or past Count is left to ElementAt, which
    /// throws. Order follows the dictionary's enumeration order.
    /// </summary>
    public IBleDevice GetByIndex(int index)
    {
      if (index < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(index));
      }

      return _values.ElementAt(index);
    }

    public IBleDevice GetByDeviceId(int deviceId)
    {
      return _values.FirstOrDefault(d => d.DeviceId == deviceId);
    }

    /// <summary>
    /// Returns the count of devices known to the CPD
    /// </summary>
    public int Count => _values.Count;

    /// <summary>
    /// Unlike GetByIndex, this does no range check of its own.
    /// </summary>
    public IBleDevice this[int index] => _values.ElementAt(index);

    /// <summary>
    /// Deletes all entries
    /// </summary>
    public void Clear()
    {
      // Clearing and removing go through the owner's callbacks because the view cannot change the
      // dictionary; with no callback, both calls do nothing.
      _clearCollectionCallback?.Invoke();
    }

    public void Remove(Device.BleDevice device)
    {
      _deleteSingleRecordCallback?.Invoke(device);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return _values.GetEnumerator();
    }

    public IEnumerator<IBleDevice> GetEnumerator()
    {
      return _values.GetEnumerator();
    }
  }
}
