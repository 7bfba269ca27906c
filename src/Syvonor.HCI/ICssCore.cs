/*
 * Declares two contracts. IConnectionListUpdater extends IConnectionList with asynchronous adding
 * and removing of connections. IConnectionStrictScheduling covers slot-based scheduling: a slot
 * period and a slot count, device registration, throughput mode changes, connection parameter
 * validation and slot-change handling.
 */
using Syvonor.Communication.Base;
using Syvonor.Core.Device;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.HCI.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.HCI
{
    public interface IConnectionListUpdater : IConnectionList
    {
        Task AddConnectionAsync(IConnection connection, CancellationToken cancellationToken);
        /// <summary>
        /// The two flags choose whether an unknown handle throws and whether the removed connection
        /// is disposed.
        /// </summary>
        Task<IConnection> RemoveConnectionAsync(ConnectionHandle connectionHandle, bool throwOnUnknownHandle, bool disposeConnection, CancellationToken cancellationToken);
        Task RemoveAllConnectionsAsync(CancellationToken cancellationToken);
    }

    public interface IConnectionStrictScheduling : IDisposable
    {
        uint SlotPeriodUs { get; }
        uint NumberOfSlots { get; }

        Task AddCssDeviceAsync(bool isHighPriority, CancellationToken cancellationToken);
        Task RemoveCssDeviceAsync(ConnectionHandle? connectionHandle = null, CancellationToken cancellationToken = default);
        void UpdateLastCssDevicesConnectionHandle(ConnectionHandle connectionHandle);

        Task<int> SetConnectionThroughputModeAsync(ConnectionHandle connectionHandle, ConnectionThroughputMode mode, CancellationToken cancellationToken);
        void ValidateConnectionParameters(CreateConnectionParameters parms);
        /// <summary>
        /// Slot-change handler with an event-handler style signature that also takes a cancellation
        /// token.
        /// </summary>
        Task OnCssSlotChange(object sender, CssSlotChangeEventArgs eventArgs, CancellationToken cancellationToken);
        string CssDeviceInfoToString(ConnectionHandle connectionHandle);
    }
}
