/*
 * Contract for discovering devices asynchronously: two methods return arrays of IEnumeratedDevice,
 * one returns a single device, and the enumerator itself is disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privevex.NLWSMAPI;

// ReSharper disable InconsistentNaming
// ReSharper disable EmptyNamespace
namespace Syvonor.CPD
{
    public interface IDeviceEnumerator : IDisposable
    {
        void Clear();

        Task<IEnumeratedDevice[]> EnumerateDevicesAsync(CancellationToken cancellationToken);

        Task<IEnumeratedDevice[]> EnumerateAllDevicesAsync(CancellationToken cancellationToken);

        Task<IEnumeratedDevice> GetExactlyOneNoahLinkWirelessAsync(CancellationToken cancellationToken);
    }
}
