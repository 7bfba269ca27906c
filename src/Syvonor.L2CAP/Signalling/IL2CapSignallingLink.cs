using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.L2CAP.Signalling
{
    /// <summary>
    /// Builds and sends signalling packets. The identifier pairs each request with its response.
    /// </summary>
    public interface IL2CapSignallingLink
    {
        /// <summary>
        /// Reports the opcode of the most recent request sent on the connection.
        /// </summary>
        L2CapSignallingOpcode GetLastSendRequest(ConnectionHandle connectionHandle);

        // Responses (sent in response to a received request)
        Task SendCommandRejectInvalidCidResponseAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, ushort sourceCid, ushort localCid, CancellationToken cancellationToken);

        /// <summary>
        /// updateAccepted picks the accept or reject result in the response.
        /// </summary>
        Task SendConnectionParameterUpdateResponseAsync(
            ConnectionHandle connectionHandle,
            byte remoteIdentifier,
            bool updateAccepted,
            CancellationToken cancellationToken);

        // Methods that send a request to the peer
        Task SendDisconnectRequestAsync(
            ConnectionHandle connectionHandle,
            byte remoteIdentifier,
            ushort sourceCid,
            ushort destinationCid,
            CancellationToken cancellationToken);


        // Methods that send a response to the peer
        Task SendDisconnectResponseAsync(
            ConnectionHandle connectionHandle,
            byte remoteIdentifier,
            ushort sourceCid,
            ushort destinationCid,
            CancellationToken cancellationToken);

        // LE Credit Based Connection
        Task SendLeCreditBasedConnectionRequestAsync(
            ConnectionHandle connectionHandle,
            ushort remoteIdentifier,
            ushort lePsm,
            ushort sourceCid,
            ushort maxSduSize,
            ushort maxPduSize,
            ushort initialCredits,
            CancellationToken cancellationToken);

        /// <summary>
        /// Sends credits for sourceCid, allowing the peer to send that many more packets.
        /// </summary>
        Task SendLeFlowControlCreditEventAsync(ConnectionHandle connectionHandle, byte remoteIdentifier, ushort sourceCid, ushort credits, CancellationToken cancellationToken);

        // Non-valid responses used to tell a peer that their last request/command was invalid

        /// <summary>
        /// Send a response to the peer telling them that their last command wasn't understood
        /// </summary>
        /// <param name="connectionHandle">The connection to send the response on</param>
        /// <param name="remoteIdentifier">The last command sent by the peer's identifier</param>
        Task SendCommandRejectResponseAsync(
            ConnectionHandle connectionHandle,
            byte remoteIdentifier,
            byte opcode,
            CancellationToken cancellationToken);
    }
}
