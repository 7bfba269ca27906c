/*
 * Records a connection coming up as an incoming event, carrying the bonded flag and the callback
 * supplied for that device, both exposed read-only.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class ConnectedEvent
        : ConnectionEvent
    {
        private bool bonded;
        private ConnectedDeviceCallback connectedDeviceCallback;

        public ConnectedEvent(ConnectionHandle connectionHandle, bool bonded, ConnectedDeviceCallback connectedDeviceCallback)
            : base(connectionHandle)
        {
            this.bonded = bonded;
            this.connectedDeviceCallback = connectedDeviceCallback;
        }

        public bool Bonded => bonded;
        public ConnectedDeviceCallback ConnectedDeviceCallback => connectedDeviceCallback;
    }
}
