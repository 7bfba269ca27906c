using Syvonor.Core.Domain;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// Handles dynamic dispatching of ATT layer PDUs.
    /// This is needed since ATT PDUs also can be sent from a GATT server to a GATT client,
    /// which is a reversed roles setup. This is also done when indications and notification are sent
    /// to the client, or if the client has request parallel GATT layer handling.
    /// Instance of this interface should always be present.
    /// </summary>
    public interface IAttDynamicDispatcher
    {
        /// <summary>
        /// Gets/sets delegate to call if dynamic dispatcher is in a state for reversed server program.
        /// Function to call is = (handle, data, cancellationToken) => Task.CompletedTask;
        /// </summary>
        Func<ConnectionHandle, byte[], CancellationToken, Task> OnPacketDispatchAsync { get; set; }

        /// <summary>
        /// Activate ATT layer input handling for a specific connection.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        void ActivateAttInput(ConnectionHandle connectionHandle);

        /// <summary>
        /// Dispatch a packet received from the underlying transport layer.
        /// The packet will be sent to the server side GATT layer,
        /// or client side GATT layer depending on activation state.
        /// Execution of this task will be deferred until data has been obtained from the device.
        /// </summary>
        Task DispatchAttDataAsync(ConnectionHandle connectionHandle, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Check if connection has requested reversed server behavior.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        /// <returns>true if this is a activated connection.</returns>
        bool IsActivatedConnection(ConnectionHandle connectionHandle);

        /// <summary>
        /// Deactivate ATT layer input handling for a specific connection.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        void DeactivateAttInput(ConnectionHandle connectionHandle);
    }
}
