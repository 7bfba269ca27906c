/*
 * Registry of BLE devices that lists the connected ones, adds and removes entries, and looks one
 * up by address.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.CPD.Device;
using Syvonor.CPD.Internal;
using Syvonor.Domain;

#nullable enable

namespace Syvonor.CPD.GATT;

public interface IDeviceAccess
{
    /// <summary>
    /// Returns a list of connected devices.
    /// </summary>
    /// <returns></returns>
    IEnumerable<IBleDevice> GetConnectedDevices();
    
    void AddDevice(IBleDevice device);

    bool RemoveDevice(IBleDevice device);
    
    /// <summary>
    /// Follows the Try pattern: the bool reports the lookup, and device is assigned on every
    /// return.
    /// </summary>
    bool TryGetValue(Address address, out IBleDevice device);
}
