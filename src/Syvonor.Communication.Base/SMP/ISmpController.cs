/*
 * Declares the security manager side of a connection: it reports bond, encryption, key size and
 * authentication state, raises security requests and SMP errors, and performs bonding, encryption
 * refresh or bond restore, each returning a ConnectedDeviceIdentity.
 */
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.SMP
{
    public interface ISmpController : IController
    {
        event AsyncEventHandler<SecurityRequestEventArgs> OnSecurityRequest;
        event AsyncEventHandler<SmpErrorEventArgs> OnSmpError;

        ConnectedDeviceIdentity ConnectedDeviceIdentity { get; }
        bool IsBonded { get; }

        bool IsEncrypted { get; }

        NibelungSecurityCapabilities Capabilities { get; }

        int KeySize { get; }

        bool Authenticated { get; }

        Task<ConnectedDeviceIdentity> PerformBondingAsync(PerformBondingParms parms, CancellationToken cancellationToken);

        Task<ConnectedDeviceIdentity> RefreshEncryptionAsync(ConnectedDeviceIdentity cdi, Address localAddress,
            CancellationToken cancellationToken);

        /// <summary>
        /// keysToSend and keysToReceive are LeKeyDistributionFormats flag sets, e.g. EncKey | IdKey
        /// = 3.
        /// </summary>
        Task<ConnectedDeviceIdentity> RestoreBondAsync(ConnectedDeviceIdentity selfCdi,
            LeKeyDistributionFormats keysToSend, LeKeyDistributionFormats keysToReceive,
            Address localAddress, bool firstTime,
            bool doStartEncryption, bool ptsTestMode, CancellationToken cancellationToken);

        Task SendPairingFailedAsync(SmpErrorCode errorCode, CancellationToken cancellationToken);
    }
}
