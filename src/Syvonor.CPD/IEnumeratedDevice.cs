/*
 * Handle for one enumerated device: availability is checked asynchronously and explained by
 * AvailableReason and its text, while device info, LEDs and firmware status are fetched on demand;
 * handles are equatable and disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Device;

// ReSharper disable EmptyNamespace
namespace Syvonor.CPD
{
    public interface IEnumeratedDevice : IEquatable<IEnumeratedDevice>, IDisposable
    {
        Task<bool> IsAvailableAsync(CancellationToken cancellationToken);

        AvailableReason AvailableReason { get; }

        string AvailableReasonText { get; }

        int Index { get; }

        Task<IDeviceInfo> DeviceInfoAsync(CancellationToken cancellationToken = default);

        bool HasDeviceInfo { get; }

        string Win32DevicePath { get; }

        Task<bool> AreLedsAvailableAsync(CancellationToken cancellationToken);

        Task<ILedControl> GetLEDAsync(CancellationToken cancellationToken);

        object Tag { get; set; }

        Task<bool> NeedsFirmwareUpdateAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Unknown is the default value, 0.
    /// </summary>
    public enum AvailableReason
    {
        Unknown,
        Available,
        AlreadyConnected,
        InvalidDevice
    }
}
