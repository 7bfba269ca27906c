using Syvonor.Communication.Base;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.HCI
{
    /// <summary>
    /// Interface for NoahLink Connection scheduling using connection strict scheduling (CSS)
    /// </summary>
    public interface IConnectionStrictScheduling
    {
        /// <summary>
        /// Event handler for processing CSS slot change events
        /// </summary>
        Task OnCssSlotChange(object sender, HCI.Events.CssSlotChangeEventArgs css, CancellationToken cancellationToken);

        /// <summary>
        /// Used to validate connection parameters to align them with Connection strict scheduling (CSS)
        /// </summary>
        /// <param name="parms">Connection parameters to be validated</param>
        /// <exception cref="ArgumentException">If parameters do not meet CSS requirements</exception>
        void ValidateConnectionParameters(CreateConnectionParameters parms);

        /// <summary>
        /// Used to add connection to the CSS scheduler 
        /// </summary>
        /// <param name="isHighPriority"> True if connection is high priority </param>
        Task AddCssDeviceAsync(bool isHighPriority, CancellationToken cancellationToken);

        /// <summary>
        /// Used to remove connection based on handle from the CSS scheduler 
        /// </summary>
        /// <param name="connectionHandle"> Connection Handle of the connection to be removed </param>
        Task RemoveCssDeviceAsync(ConnectionHandle? connectionHandle, CancellationToken cancellationToken);

        /// <summary>
        /// Used to update connection handle on device that had just been encountered
        /// </summary>
        /// <param name="connectionHandle"> Connection Handle of the connection to be updated </param>
        void UpdateLastCssDevicesConnectionHandle(ConnectionHandle connectionHandle);

        /// <summary>
        /// Used to change connection priority via Connection strict scheduling
        /// </summary>
        /// <param name="connectionHandle"> Connection Handle of the connection to be updated </param>
        /// <param name="mode"> Mode to be set on the selected connection </param>
        Task<int> SetConnectionThroughputModeAsync(ConnectionHandle connectionHandle, ConnectionThroughputMode mode, CancellationToken cancellationToken);

        /// <summary>
        /// Used to stringify CSS device information
        /// </summary>
        /// <param name="connectionHandle"> Connection Handle of the connection to find </param>
        string CssDeviceInfoToString(ConnectionHandle connectionHandle);
    }
}
