/*
 * Base for incoming events tied to one connection; it fixes the handle at construction as a public
 * readonly field.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal abstract class ConnectionEvent
        : IncomingEvent
    {
        public readonly ConnectionHandle connectionHandle;

        public ConnectionEvent(ConnectionHandle connectionHandle)
        {
            this.connectionHandle = connectionHandle;
        }
    }
}
