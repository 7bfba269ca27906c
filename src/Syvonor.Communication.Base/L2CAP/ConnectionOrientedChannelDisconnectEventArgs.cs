/*
 * Event data for a connection-oriented channel disconnect, holding one read-only flag,
 * TerminatedBySlave, that is set once by the constructor; ToString prints it as a name and value
 * pair.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.L2CAP
{
    public class ConnectionOrientedChannelDisconnectEventArgs : EventArgs
    {
        public bool TerminatedBySlave { get; }

        public ConnectionOrientedChannelDisconnectEventArgs(bool terminatedBySlave)
        {
            TerminatedBySlave = terminatedBySlave;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"{nameof(TerminatedBySlave)}: {TerminatedBySlave}";
        }
    }
}
