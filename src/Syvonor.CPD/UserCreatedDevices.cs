/*
 * Tracks manually created BLE devices through weak references, so being registered does not keep a
 * device alive. Adding and clearing take a lock. Iteration copies the list under that lock and
 * then yields outside it, so devices can be added while a caller enumerates. Dispose just empties
 * the list.
 */
using System;
using System.Collections.Generic;
using Syvonor.CPD.Device;

namespace Syvonor.CPD
{
    internal sealed class UserCreatedDevices : IDisposable
    {
        private readonly List<WeakReference<IBleDevice>> _manuallyCreatedDevices;
        private readonly object _manuallyCreatedDevicesLock;

        public UserCreatedDevices()
        {
            _manuallyCreatedDevices = new List<WeakReference<IBleDevice>>();
            _manuallyCreatedDevicesLock = new object();
        }

        public void AddDevice(BleDevice bleDevice)
        {
            lock (_manuallyCreatedDevicesLock)
            {
                _manuallyCreatedDevices.Add(new WeakReference<IBleDevice>(bleDevice));
            }
        }

        public IEnumerable<IBleDevice> IterateDevices()
        {
            // The iterator is lazy, so the copy is taken when enumeration starts, not when
            // IterateDevices is called.
            var copy = GetListCopy();
            foreach (var deviceRef in copy)
            {
                // Devices that have already been garbage collected are skipped silently.
                if (deviceRef.TryGetTarget(out var deviceInstance))
                {
                    // Skip devices that have been disposed !
                    if (deviceInstance is BleDevice { IsDisposed: true })
                    {
                        continue;
                    }

                    yield return deviceInstance;
                }
            }
        }

        private void Clear()
        {
            lock (_manuallyCreatedDevicesLock)
            {
                _manuallyCreatedDevices.Clear();
            }
        }

        private IEnumerable<WeakReference<IBleDevice>> GetListCopy()
        {
            List<WeakReference<IBleDevice>> copy;
            lock (_manuallyCreatedDevicesLock)
            {
                // Copies only the weak references, never the devices themselves.
                copy = new List<WeakReference<IBleDevice>>(_manuallyCreatedDevices);
            }

            return copy;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
    }
}
