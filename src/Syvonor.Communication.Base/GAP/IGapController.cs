using Syvonor.Core.Domain;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.GAP
{
    /// <summary>
    /// Central device GAP controller functionality interface.
    /// The Controller will be used for all outgoing traffic towards the master device.
    /// It will be created a single object on connection establishment and destroyed on disconnection.
    /// 
    /// The Controller will be disposed on connection termination.
    /// </summary>
    public interface IGapController : IController, IDisposable
    {
        /// <summary>
        /// Attempts to get the central device name asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<string> GetDeviceNameAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Attempts to get the central device appearance asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<UInt16> GetAppearanceAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Attempts to get the central device preferred connection parameters asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<PreferredConnectionParameters> GetPreferredConnectionParametersAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Attempts to get the central address resolution supported flag asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<CentralAddressResolution> GetCentralAddressResolutionAsync(CancellationToken cancellationToken);
    }
}
