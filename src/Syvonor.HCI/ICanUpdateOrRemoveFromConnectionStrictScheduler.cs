/*
 * Declares two asynchronous operations that update or remove CSS devices by connection handle.
 */
using Syvonor.Core.Domain;
using System.Threading.Tasks;

namespace Syvonor.HCI
{
    public interface ICanUpdateOrRemoveFromConnectionStrictScheduler
    {
        Task UpdateLastCssDevicesConnectionHandleAsync(ConnectionHandle connectionHandle);
        /// <summary>
        /// Unlike the update method, this handle may be null.
        /// </summary>
        Task RemoveCssDeviceAsync(ConnectionHandle? connectionHandle);
    }
}
