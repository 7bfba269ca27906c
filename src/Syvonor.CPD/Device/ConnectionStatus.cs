/*
 * Reports a connection's state without keeping that connection alive: it holds it only through a
 * weak reference, so once the connection is collected the status reads as not connected and its
 * text shows Disconnected.
 */
using System;
using System.Diagnostics;
using Syvonor.Communication.Base;

namespace Syvonor.CPD.Device
{
    internal class ConnectionStatus : IConnectionStatus
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly WeakReference<IConnection> _connection;

        public bool IsConnected
        {
            [DebuggerStepThrough]
            get
            {
                // False both when the connection has been collected and when it still exists but
                // reports itself not connected.
                return _connection.TryGetTarget(out var connection) && connection.IsConnected;
            }
        }

        public ConnectionStatus(IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            _connection = new WeakReference<IConnection>(connection);
        }

        public override string ToString()
        {
            string state;

            if (_connection.TryGetTarget(out var connection))
            {
                state = connection.State.ToString();
            }
            else
            {
                state = "Disconnected";
            }

            return "State: " + state;
        }
    }
}
