using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.HCI;
using Syvonor.Domain;
using Syvonor.GAP;
using Syvonor.HCI;
using Syvonor.NoahLink;
using Syvonor.SMP;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication
{
    /// <summary>
    /// Interface for the HostController
    /// </summary>
    public interface IBleHostController : IDisposable
    {

        /// <summary>
        /// Gets the gap.
        /// </summary>
        /// <value>The gap.</value>
        IGapLayer Gap { get; }

        /// <summary>
        /// Gets the att.
        /// </summary>
        /// <value>The att.</value>
        IAttLayer Att { get; }

        /// <summary>
        /// Gets the HCI.
        /// </summary>
        /// <value>The HCI.</value>
        IHciLayer Hci { get; }

        /// <summary>
        /// Gets the HCI events.
        /// </summary>
        /// <value>The HCI events.</value>
		IHciEvents HciEvents { get; }

        /// <summary>
        /// Gets the air link.
        /// </summary>
        /// <value>The air link.</value>
        IAirLink AirLink { get; }

        /// <summary>
        /// Gets the security manager.
        /// </summary>
        /// <value>The security manager.</value>
        ISecurityManager SecurityManager { get; }

        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <value>The nibelung options.</value>
        NibelungOptions Options { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="Syvonor.Communication.IBleHostController"/> is disposed.
        /// </summary>
        /// <value><c>true</c> if disposed; otherwise, <c>false</c>.</value>
        bool Disposed { get; }


        /// <summary>
        /// Connects to the device and initializes it with the given options.
        /// </summary>
        /// <returns><c>True</c> Connect attempt success.</returns>
        Task<bool> ConnectAndInitializeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Checks if the device has a valid bluetooth address
        /// </summary>
        /// <returns><c>True</c> if device address valid.</returns>
        Task<bool> IsValidBluetoothAddressAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a new random address and sets it as the public address for the device
        /// </summary>
        /// <param name="irk">irk</param>
        /// <returns>Address.</returns>
        Task<Address> GenerateAndSetRandomBluetoothAddressAsync(byte[] irk, CancellationToken cancellationToken);

        /// <summary>
        /// Generates the random bt address.
        /// </summary>
        /// <returns>The random bt address.</returns>
        /// <param name="irk">irk.</param>
        Address GenerateRandomBtAddress(byte[] irk);

        /// <summary>
        /// Generates a random Non-resolvable private address
        /// </summary>
        /// <returns>The non resolvable private address.</returns>
        Address GenerateNonResolvablePrivateAddress();

    }
}
