using Syvonor.Core.Domain;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    /// <summary>
    /// One handler covers a group of opcodes. The dispatcher offers each incoming packet to the
    /// handlers in turn until one returns true.
    /// </summary>
    public interface IL2CapSignallingHandler : IDisposable
    {
        /// <summary>
        /// Handle a request (containing possible data) from a peer
        /// </summary>
        /// <param name="opcode">The opcode for the command</param>
        /// <param name="connectionHandle">The L2CAP session this request was received from</param>
        /// <param name="remoteIdentifier">Unique ID in the request for this transaction</param>
        /// <param name="length">The length of the data after the L2CAP common signal header</param>
        /// <param name="data">The data in the request after the common L2CAP header fields</param>
        /// <returns>A Task that completes when the operation completes</returns>
        Task<bool> HandleOpcodeAsync(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Handle a received L2CAP Command Reject response
        /// </summary>
        /// <param name="opcode">The opcode of the rejected command (the second byte of a Command Reject response)</param>
        /// <param name="connectionHandle">The L2CAP session this request was received from</param>
        /// <param name="remoteIdentifier">Unique ID in the request for this transaction</param>
        /// <param name="length">The length of the data after the L2CAP common signal header</param>
        /// <param name="data">The data in the request after the common L2CAP header fields</param>
        /// <returns>true if the handler handled this reject request, false otherwise</returns>
        bool HandleCommandRejected(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data);
    }
}
