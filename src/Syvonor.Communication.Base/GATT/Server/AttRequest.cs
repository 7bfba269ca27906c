/*
 * Packages a request buffer for one connection as an incoming event, together with the ATT MTU
 * size passed alongside it.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class AttRequest
        : ConnectionEvent
    {
        public readonly byte[] data;
        public readonly ushort attMtuSize;

        public AttRequest(ConnectionHandle connectionHandle, byte[] data, ushort attMtuSize)
            : base(connectionHandle)
        {
            this.data = data;
            this.attMtuSize = attMtuSize;
        }
    }
}
