using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.HCI.Commands
{
    /// <summary>
    /// Builds and sends the LE resolving-list commands through the HCI layer. Each method returns
    /// the controller's response and does not track list state on the host side.
    /// </summary>
    internal class ResolveListManager
    {
        private readonly IHciLayer _hciLayer;
        private static ILogger Logger => LogManager.GetLogger<ResolveListManager>();

        public ResolveListManager(IHciLayer hciLayer)
        {
            _hciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
        }

        /// <summary>
        /// This command is used to clear the resolving list.
        /// </summary>
        public async Task<HciStatusResponse> ClearResolvingListAsync(CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "ClearResolvingListAsync()");
            // The format "HB" packs the 16-bit opcode and then a one-byte parameter length. Zero
            // means the command carries no parameters.
            var sendBuffer = StructPack.Pack("HB",
                CommandOpcode.LeClearResolvingList, // opcode
                0);                                 // <no parameters>

            var sendResult =
                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeClearResolvingList,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            // Returns only the response payload. Any other outcome that the send result carries is
            // dropped here.
            return sendResult.Result;
        }

        /// <summary>
        /// Asks the controller how many entries its resolving list can hold. Call it before adding
        /// devices if the capacity matters.
        /// </summary>
        public async Task<LeReadResolvingListSizeResponse> ReadResolvingListSizeAsync(CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadResolvingListSize()");
            var sendBuffer = StructPack.Pack("HB",
                CommandOpcode.LeReadResolvingListSize, // opcode
                0); // <no parameters>

            var sendResult =
                await _hciLayer.SendHciCommandAsync<LeReadResolvingListSizeResponse>(CommandOpcode.LeReadResolvingListSize,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            return sendResult.Result;
        }

        public async Task<HciStatusResponse> SetAddressResolutionEnableAsync(bool enable, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "SetAddressResolutionEnableAsync({0})", enable);
            // The parameter length stays 0 even though one parameter byte follows it. Any change
            // to this layout must keep the opcode, the length and the trailing
            // Address_Resolution_Enable byte in this order.
            var sendBuffer = StructPack.Pack("HB B",
                CommandOpcode.LeSetAddressResolutionEnable, // opcode
                0, // <no parameters>
                (byte)(enable ? 1 : 0)); // Address_Resolution_Enable

            // Passed as extra info so that the HCI layer can label this command, for example in
            // logs.
            var enableString = enable.ToString();

            var sendResult =
                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeSetAddressResolutionEnable,
                    sendBuffer,
                    cancellationToken, extraInfo: enableString).ConfigureAwait(false);

            return sendResult.Result;
        }

        /// <summary>
        /// This command is used to add one device to the resolving list used to resolve Resolvable Private Addresses in the
        /// Controller. This command shall not be used when address resolution is enabled in the Controller and:
        /// • Advertising (other than periodic advertising) is enabled,
        /// • Scanning is enabled, or
        /// • An HCI_LE_Create_Connection or HCI_LE_Extended_Create_Connection command is pending.
        /// This command may be used at any other time.
        /// </summary>
        public async Task<HciStatusResponse> AddDeviceToResolvingListAsync(Address peerIdentityAddress, byte[] peerIrk, byte[] localIrk, CancellationToken cancellationToken)
        {
            // Only identity addresses belong in the resolving list, so any address that reports
            // itself as private is rejected before packing.
            if (peerIdentityAddress == null) throw new ArgumentNullException(nameof(peerIdentityAddress));
            if (peerIdentityAddress.IsPrivateAddress) throw new ArgumentException(nameof(peerIdentityAddress));
            if (peerIrk == null) throw new ArgumentNullException(nameof(peerIrk));
            if (localIrk == null) throw new ArgumentNullException(nameof(localIrk));
            // Both IRKs must be exactly 16 bytes, because the "16b" fields in the pack format are
            // fixed-size. A shorter or longer array would misalign the command.
            if (peerIrk.Length != 16) throw new ArgumentException(@"Must be 128 bits/16 bytes", nameof(peerIrk));
            if (localIrk.Length != 16) throw new ArgumentException(@"Must be 128 bits/16 bytes", nameof(localIrk));

            // The check keeps the key buffers from being formatted into strings when API logging
            // is off.
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger,
                    "AddDeviceToResolvingListAsync():\r\n" +
                    "\tpeerIdentityAddress:\r\n {0} ({1})\r\n" +
                    "\tpeerIrk            : {2}\r\n" +
                    "\tlocalIrk           : {3})",
                    peerIdentityAddress.AddressBytesAsString(),
                    peerIdentityAddress.AddressType,
                    LoggingHelpers.DebugBufferToString(peerIrk),
                    LoggingHelpers.DebugBufferToString(localIrk));
            }

            // The layout is opcode, length, address type, then a 6-byte address with the "r"
            // (reversed) modifier, then peer IRK, then local IRK. The length byte stays 0 here as
            // well, so any change must keep this field order.
            var sendBuffer = StructPack.Pack("HB Br6b 16b 16b",
                CommandOpcode.LeAddDeviceToResolvingList, // opcode
                0, // <no parameters>
                (byte)peerIdentityAddress.AddressType, // Peer_Identity_Address_Type
                peerIdentityAddress.ToByteArray(), // Peer_Identity_Address
                peerIrk, // Peer_IRK
                localIrk); // Local_IRK

            var sendResult =
                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeAddDeviceToResolvingList,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            return sendResult.Result;
        }

        /// <summary>
        /// This command is used to remove one device from the resolving list used to resolve Resolvable Private Addresses in the
        /// Controller.This command shall not be used when address resolution is enabled in the Controller and:
        /// • Advertising (other than periodic advertising) is enabled,
        /// • Scanning is enabled, or
        /// • An HCI_LE_Create_Connection or HCI_LE_Extended_Create_Connection command is pending.
        /// This command may be used at any other time.
        /// </summary>
        public async Task<HciStatusResponse> RemoveDeviceFromResolvingListAsync(Address peerIdentityAddress, CancellationToken cancellationToken)
        {

            // This uses the same identity-address rule as the add method. The controller finds
            // entries by identity type and address.
            if (peerIdentityAddress == null) throw new ArgumentNullException(nameof(peerIdentityAddress));
            if (peerIdentityAddress.IsPrivateAddress) throw new ArgumentException(nameof(peerIdentityAddress));

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger,
                    "RemoveDeviceFromResolvingListAsync():\r\n" +
                    "\tpeerIdentityAddress:\r\n {0} ({1})",
                    peerIdentityAddress.AddressBytesAsString(),
                    peerIdentityAddress.AddressType);
            }

            // Same field layout as the add command, without the two IRKs.
            var sendBuffer = StructPack.Pack("HB Br6b",
                CommandOpcode.LeRemoveDeviceFromResolvingList, // opcode
                0, // <no parameters>
                (byte)peerIdentityAddress.AddressType, // Peer_Identity_Address_Type
                peerIdentityAddress.ToByteArray()); // Peer_Identity_Address

            var sendResult =
                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeRemoveDeviceFromResolvingList,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            return sendResult.Result;
        }

    }
}
