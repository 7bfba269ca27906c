/*
 * Declares the per-connection HCI command set: each call takes a CancellationToken and returns a
 * Task of a typed response, so callers await replies rather than parse events. ConnectionHandle
 * names the link these commands act on, and OnConnectionParametersUpdated reports parameter
 * changes asynchronously. Encryption start comes in two forms that differ in what they return.
 */
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI
{
    public interface IHciController : IController
    {
        ConnectionHandle ConnectionHandle { get; }

        Task<DisconnectionResponse> DisconnectAsync(HciErrorCode reason, bool waitForDisconnect,
            CancellationToken cancellationToken);

        event AsyncEventHandler<ConnectionUpdatedEventArgs> OnConnectionParametersUpdated;

        /// <summary>
        /// LeConsts holds bounds named for these parameters: intervals 6..3200 units (7.5..4000 ms
        /// at 1.25 ms each), latency 0..499 and supervision timeout 10..3200 units (100..32000 ms).
        /// </summary>
        Task<LeConnectionUpdateResponse> LeConnectionUpdateAsync(
            ushort connIntervalMin,
            ushort connIntervalMax,
            ushort connLatency,
            ushort supervisionTimeout,
            ushort minCeLength,
            ushort maxCeLength,
            CancellationToken cancellationToken);
        Task<ReadTransmitPowerLevelResponse> ReadTransmitPowerLevelAsync(TransmitPowerLevelType type, CancellationToken cancellationToken);
        Task<ReadRSSIResponse> ReadRSSIAsync(CancellationToken cancellationToken);
        Task<ReadRemoteVersionInfoResponse> ReadRemoteVersionInfoAsync(CancellationToken cancellationToken);
        Task<LeReadRemoteUserFeaturesResponse> LeReadRemoteUsedFeaturesAsync(CancellationToken cancellationToken);
        Task<LeReadPeerResolvableAddressResponse> LeReadPeerResolvableAddressAsync(Address peerIdentityAddress,
            CancellationToken cancellationToken);
        Task<LeReadLocalResolvableAddressResponse> LeReadLocalResolvableAddressAsync(Address peerIdentityAddress,
            CancellationToken cancellationToken);
        Task<CommandStatusResponse> LeStartEncryptionAsync(byte[] randomNumber, ushort encryptedDiversifier, byte[] ltk,
            CancellationToken cancellationToken);
        /// <summary>
        /// Unlike LeStartEncryptionAsync, which yields only a CommandStatusResponse, this returns a
        /// StartEncryptionResult.
        /// </summary>
        Task<StartEncryptionResult> LeStartEncryptionWaitForResponseAsync(byte[] randomNumber, ushort encryptedDiversifier, byte[] ltk,
            CancellationToken cancellationToken);
        Task<LeReadChannelMapResponse> LeReadChannelMapAsync(CancellationToken cancellationToken);
        Task<LeSetDataLengthResponse> SetDataLengthAsync(ushort txOctets, ushort txTime, CancellationToken cancellationToken);
        /// <summary>
        /// Both SetDataLengthVSAsync overloads and SetDataLengthAsync return
        /// LeSetDataLengthResponse; LeConsts gives 27..251 as the octet range for data length
        /// extension.
        /// </summary>
        Task<LeSetDataLengthResponse> SetDataLengthVSAsync(ushort txOctets, ushort txTime, ushort rxOctets, ushort rxTime, CancellationToken cancellationToken);
        Task<LeSetDataLengthResponse> SetDataLengthVSAsync(ushort txOctets, ushort rxOctets, CancellationToken cancellationToken);
        /// <summary>
        /// allPhys, txPhys and rxPhys are flag enums, so PHYs can be combined, e.g. TxPhys1M |
        /// TxPhys2M = 3.
        /// </summary>
        Task<LeSetPhyResponse> LeSetPhyAsync(LeAllPhys allPhys, LeTxPhys txPhys, LeRxPhys rxPhys, CancellationToken cancellationToken);
        Task<LeReadPhyResponse> LeReadPhyAsync(CancellationToken cancellationToken);
        Task<CssSlotChangeResponse> SetConnectionSlotCSSAsync(ushort slotIndex, CancellationToken cancellationToken);
    }
}
