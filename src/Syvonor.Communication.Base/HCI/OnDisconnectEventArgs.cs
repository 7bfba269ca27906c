/*
 * Carries the details of a disconnect to event handlers: the connection that closed, the reason
 * code and a reason text. The constructor requires both the connection and the text to be
 * non-null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI
{
     /// <summary>
     /// Represents arguments for the OnDisconnect event
     /// </summary>
     [ExcludeFromCodeCoverage]
     public class OnDisconnectEventArgs : EventArgs
    {
        public IConnection Connection { get; }
        public HciErrorCode Reason { get; }
        public string ReasonText { get; }

        /// <summary>
        /// True only for the local-host termination code; any other reason, including a remote
        /// termination, yields false.
        /// </summary>
        public bool TerminatedByLocalHost => Reason == HciErrorCode.ConnectionTerminatedByLocalHost;

        public OnDisconnectEventArgs(IConnection connection, HciErrorCode reason, string reasonText)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            Reason = reason;
            ReasonText = reasonText ?? throw new ArgumentNullException(nameof(reasonText));
        }

        public override string ToString()
        {
            // Only the reason text is printed, not the numeric Reason code.
            return $"[{nameof(Connection)}: {Connection}], {nameof(ReasonText)}: {ReasonText}";
        }
    }
}
