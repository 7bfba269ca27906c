using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.L2CAP.Signalling
{
    // https://www.bluetooth.com/wp-content/uploads/Files/Specification/HTML/Core-54/out/en/host/logical-link-control-and-adaptation-protocol-specification.html#UUID-633f7c32-0a96-616c-7408-8eec3f2e8b40

    internal class L2CapSignallingLink : IL2CapSignallingLink
    {
        // Full spec: Core_v5.4: Vol3-A-4

        private static ILogger Logger => LogManager.GetLogger<L2CapSignallingLink>();

        /// <summary>
        /// Every command built here goes out through this channel; the link keeps no other
        /// transport.
        /// </summary>
        private readonly IL2CapChannel _channel;

        /// <summary>
        /// Holds one opcode per connection: a later request on the same handle overwrites the
        /// earlier one. Responses, rejects and credit replies never touch it; only the three
        /// request senders do.
        /// </summary>
        private readonly ConcurrentDictionary<ConnectionHandle, L2CapSignallingOpcode> _lastSendRequest;

        public L2CapSignallingLink(IL2CapChannel channel)
        {
            // A null channel fails here, at construction, instead of on the first send.
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            _lastSendRequest = new ConcurrentDictionary<ConnectionHandle, L2CapSignallingOpcode>();
        }

        /// <summary>
        /// Returns the opcode of the most recent request sent on this handle, or None if no request
        /// has been sent on it. Entries are never removed, so a handle that is reused keeps the
        /// value from its earlier connection.
        /// </summary>
        public L2CapSignallingOpcode GetLastSendRequest(ConnectionHandle connectionHandle)
        {
            return _lastSendRequest.TryGetValue(connectionHandle, out var lastValue) ? lastValue : L2CapSignallingOpcode.None;
        }

        /// <summary>
        /// LE Credit Based Connection Request
        /// </summary>
        /// <param name="connectionHandle">The connection handle, to identify the ACL connection</param>
        /// <param name="remoteIdentifier">The identifier to use when sending signalling command to the remote</param>
        /// <param name="lePsm"></param>
        /// <param name="sourceCid"></param>
        /// <param name="maxSduSize"></param>
        /// <param name="maxPduSize"></param>
        /// <param name="initialCredits"></param>
        /// <param name="cancellationToken"></param>
        public async Task SendLeCreditBasedConnectionRequestAsync(ConnectionHandle connectionHandle, ushort remoteIdentifier,
            ushort lePsm, ushort sourceCid, ushort maxSduSize, ushort maxPduSize, ushort initialCredits,
            CancellationToken cancellationToken)
        {
            // Only the CID and handle are logged; PSM, sizes and credits are not.
            Logger.Debug($"Sending LE Credit-Base Connection request: CID: {sourceCid}, Connection Handle: {connectionHandle}");

            // The identifier is passed as a ushort but is packed into a one-byte field.
            var request = L2CapSignallingPacking.PackLeCreditBasedConnectionRequest(remoteIdentifier, lePsm, sourceCid,
                    maxSduSize, maxPduSize, initialCredits);

            // send request
            await SendRequestAsync(connectionHandle, L2CapSignallingOpcode.LeCreditBasedConnectionRequest, request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// LE Flow Control Credit
        /// </summary>
        /// <param name="connectionHandle">The connection handle, to identify the ACL connection</param>
        /// <param name="remoteIdentifier">The identifier to use when sending signalling command to the remote</param>
        /// <param name="sourceCid"></param>
        /// <param name="credits"></param>
        /// <param name="cancellationToken"></param>
        public async Task SendLeFlowControlCreditEventAsync(ConnectionHandle connectionHandle, byte remoteIdentifier,
            ushort sourceCid, ushort credits, CancellationToken cancellationToken)
        {
            // This is a flow-control credit, yet it is sent through SendRequestAsync, so it
            // replaces whatever request was last recorded for this handle.
            Logger.Debug(
                $"Sending LE Flow Control Credit event: CID: {sourceCid}, Connection Handle: {connectionHandle}, Credits: {credits}");

            var request = L2CapSignallingPacking.PackLeFlowControlCreditEvent(remoteIdentifier, sourceCid, credits);

            // send request
            await SendRequestAsync(connectionHandle, L2CapSignallingOpcode.LeFlowControlCredit, request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Disconnect request
        /// </summary>
        /// <param name="connectionHandle">The connection handle, to identify the ACL connection</param>
        /// <param name="remoteIdentifier">The identifier to use when sending signalling command to the remote</param>
        /// <param name="sourceCid"></param>
        /// <param name="destinationCid"></param>
        /// <param name="cancellationToken"></param>
        public async Task SendDisconnectRequestAsync(ConnectionHandle connectionHandle, byte remoteIdentifier,
            ushort sourceCid, ushort destinationCid, CancellationToken cancellationToken)
        {
            Logger.Debug($"Sending Disconnect request: Source CID: {sourceCid}, Destination CID: {destinationCid}, Connection Handle: {connectionHandle}, identifier: {remoteIdentifier}");

            // Note the order of the arguments: the packer writes the destination CID before the
            // source CID.
            var request = L2CapSignallingPacking.PackDisconnectRequest(remoteIdentifier, sourceCid, destinationCid);

            // send request
            await SendRequestAsync(connectionHandle, L2CapSignallingOpcode.DisconnectionRequest, request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Disconnect response
        /// </summary>
        /// <param name="connectionHandle">The connection handle, to identify the ACL connection</param>
        /// <param name="remoteIdentifier">The identifier to use when sending signalling command to the remote</param>
        /// <param name="sourceCid"></param>
        /// <param name="destinationCid"></param>
        /// <param name="cancellationToken"></param>
        public async Task SendDisconnectResponseAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, ushort sourceCid, ushort destinationCid, CancellationToken cancellationToken)
        {
            Logger.Debug($"Sending Disconnect response: CID: {sourceCid}, Connection Handle: {connectionHandle}");

            // Responses go straight to the channel, so the last-request record stays as it was.
            var response = L2CapSignallingPacking.PackDisconnectResponse(remoteIdentifier, sourceCid, destinationCid);

            // send response
            await _channel.SendAsync(connectionHandle, response, null, false, -1, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Connection parameter update response
        /// </summary>
        /// <param name="connectionHandle">The connection handle, to identify the ACL connection</param>
        /// <param name="remoteIdentifier">The identifier to use when sending signalling command to the remote</param>
        /// <param name="updateAccepted"></param>
        public async Task SendConnectionParameterUpdateResponseAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, 
            bool updateAccepted, CancellationToken cancellationToken)
        {
            Logger.Debug($"Sending Update response: Connection Handle: {connectionHandle}");

            // The accepted flag becomes the result field of the response.
            var response = L2CapSignallingPacking.PackConnectionParameterResponse(remoteIdentifier, updateAccepted);

            // send response
            await _channel.SendAsync(connectionHandle, response, null, false, -1, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Command Reject (0x01) Invalid CID Response
        /// </summary>
        /// <param name="connectionHandle">The connection handle, to identify the ACL connection</param>
        /// <param name="remoteIdentifier">The identifier to use when sending signalling command to the remote</param>
        /// <param name="sourceCid"></param>
        /// <param name="localCid"></param>
        /// <param name="cancellationToken"></param>
        public async Task SendCommandRejectInvalidCidResponseAsync(ConnectionHandle connectionHandle,
            byte remoteIdentifier, ushort sourceCid, ushort localCid, CancellationToken cancellationToken)
        {
            Logger.Debug($"Sending Command Reject response: CID: {sourceCid}, Connection Handle: {connectionHandle}");

            // The reject carries both CIDs so the remote can tell which channel was refused.
            var response = L2CapSignallingPacking.PackCommandRejectInvalidCidResponse(remoteIdentifier, sourceCid, localCid);
            
            // send response
            await _channel.SendAsync(connectionHandle, response, null, false, -1, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Command Reject (0x01) Response
        /// 
        /// Send Command reject with reason code 0x0000, and empty reject data
        /// </summary>
        /// <param name="connectionHandle">The connection handle, to identify the ACL connection</param>
        /// <param name="remoteIdentifier">The identifier to use when sending signalling command to the remote</param>
        /// <param name="opcode"></param>
        /// <param name="cancellationToken"></param>
        public async Task SendCommandRejectResponseAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, byte opcode, CancellationToken cancellationToken)
        {
            // The opcode is logged only. The reject that is sent carries no copy of the rejected
            // opcode.
            Logger.Debug($"Sending Command Reject response: Connection Handle: {connectionHandle}, Opcode: 0x{opcode:X2} ({(L2CapSignallingOpcode)opcode})");

            var response = L2CapSignallingPacking.PackCommandRejectResponse(remoteIdentifier);
            
            // send response
            await _channel.SendAsync(connectionHandle, response, null, false, -1, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The opcode is recorded before the send and is kept even if the send fails or is
        /// cancelled.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task SendRequestAsync(ConnectionHandle connectionHandle, L2CapSignallingOpcode opcode, byte[] request, CancellationToken cancellationToken)
        {
            _lastSendRequest[connectionHandle] = opcode;
            
            // send request
            await _channel.SendAsync(connectionHandle, request, null, false, -1, cancellationToken).ConfigureAwait(false);
        }
    }
}
