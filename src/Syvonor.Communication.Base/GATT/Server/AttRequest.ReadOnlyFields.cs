/*
 * Carries one raw ATT request and the connection's MTU size through the GATT server thread's
 * queue.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class AttRequest : ConnectionEvent
    {
        public byte[] data { get; set; }
        public ushort attMtuSize { get; set; }

        public AttRequest(ConnectionHandle connectionHandle, byte[] request, ushort attMtuSize)
            : base(connectionHandle)
        {
            data = request;
            this.attMtuSize = attMtuSize;
        }
    }
}
