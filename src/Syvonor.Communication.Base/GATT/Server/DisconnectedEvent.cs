/*
 * Signals that a connection went down; it carries only the inherited connection handle.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class DisconnectedEvent
        : ConnectionEvent
    {
        public DisconnectedEvent(ConnectionHandle connectionHandle)
            : base(connectionHandle)
        {
        }
    }
}
