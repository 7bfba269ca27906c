/*
 * Queue item wrapping an action that the server thread invokes with no arguments when it takes the
 * item.
 */
using System;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class StartServerEvent : IncomingEvent
    {
        private Action startServerCallback;

        public StartServerEvent(Action startServerCallback)
        {
            this.startServerCallback = startServerCallback;
        }

        public Action StartServerCallback
        {
            get { return startServerCallback; }
        }
    }
}
