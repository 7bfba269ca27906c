/*
 * Event data naming the connection whose ATT timeout fired; the handle can still be reassigned
 * after construction.
 */
using System;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    public class AttTimeoutEventArgs
        : EventArgs
    {
        public AttTimeoutEventArgs( ConnectionHandle connectionHandle )
        {
            ConnectionHandle = connectionHandle;
        }

        public ConnectionHandle ConnectionHandle { get; set; }
    }
}
