/*
 * Contract implemented both by devices and by DeviceProxy and its subclasses. Because
 * BufferedDevice and LoggingDevice accept any IDevice as their base and are IDevices themselves,
 * they can be nested in either order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Core.Device
{
    public interface IDevice : IDisposable
    {
        string DevicePath { get; }

        bool IsInitialized { get; }

        bool WasRebooted { get; set; }

        bool IsAttached { get; }

        IDevice Initialize();

        void Close();

        void FlushIncoming();

        byte[] Read(int bytesToRead);

        Task<AsyncReadResult> ReadAsync(int bytesToRead);

        void ResetReadBuffer();

        void Write(params byte[] data);

        Task WriteAsync(CancellationToken cancellationToken, params byte[] data);

        TimeSpan SetReadTimeout(TimeSpan timeout);

        TimeSpan SetWriteTimeout(TimeSpan timeout);

        void Attach(string owner);

        void Detach(string owner);
    }
}
