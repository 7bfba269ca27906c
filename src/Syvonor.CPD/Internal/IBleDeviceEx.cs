using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.CPD.Device;
using Syvonor.GATT.Domain;

#nullable enable

namespace Syvonor.CPD.Internal
{
    /// <summary>
    /// Provides functionality to extend IBleDevice objects.  The host application doesn't use this interface nor it's methods.
    /// </summary>
    public interface IBleDeviceEx : IBleDevice
    {
        /// <summary>
        /// Get Communication implementation of IBleDevice.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        T GetByType<T>() where T : class;

        /// <summary>
        /// Underlying link object behind this device.
        /// </summary>
        IConnection Connection { get; }

        /// <summary>
        /// Marks the device's USB adapter as gone.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void MarkUsbDisconnected();
        
        /// <summary>
        /// Marks the device's USB adapter as present again.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void MarkUsbConnected();

        /// <summary>
        /// Applies channel settings to this device.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void SetCoCSettings(ConnectionOrientedChannelSettings settings);

        /// <summary>
        /// Exchanges MTU request
        /// </summary>
        /// <param name="requestedMtuSize"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        Task<int> ExchangeMtuRequestAsync(ushort requestedMtuSize, CancellationToken cancellationToken);
        
        /// <summary>
        /// Disconnects this device async.
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        Task DisconnectAsync(byte reason, CancellationToken cancellationToken);

    }
}
