/*
 * Queue item recording that a handle-value confirmation arrived; it carries only the connection
 * handle.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class IndicationConfirmationEvent : ConnectionEvent
    {
        public IndicationConfirmationEvent(ConnectionHandle connectionHandle)
            : base(connectionHandle) {}
    }
}
