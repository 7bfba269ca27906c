/*
 * Abstract base for signalling handlers that leaves opcode handling and Command Reject handling to
 * subclasses. Dispose() forwards to a Dispose(bool) hook that does nothing unless overridden.
 */
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    internal abstract class L2CapSignallingHandlerBase : IL2CapSignallingHandler
    {
        public abstract Task<bool> HandleOpcodeAsync(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data, CancellationToken cancellationToken);

        public abstract bool HandleCommandRejected(L2CapSignallingOpcode opcode, ConnectionHandle connectionHandle, byte remoteIdentifier, int length, byte[] data);

        /// <summary>
        /// Override this to release subclass resources; Dispose() always passes true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

    }
}
