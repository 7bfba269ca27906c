/*
 * Reports the end of an encryption key refresh on a connection, holding the handle and HCI status,
 * with a success test and a status text cached on first use.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public class EncryptionKeyRefreshCompleteEventArgs : HciEventArgs
    {
        public HciErrorCode Status { get; }
        /// <summary>
        /// Success means Status equals HciErrorCode.Success exactly; every other code counts as
        /// failure.
        /// </summary>
        public bool IsSuccess
        {
            [DebuggerStepThrough]
            get { return Status == HciErrorCode.Success; }
        }

        //Store text reason to only fetch once
        private string _statusText;

        public string StatusText
        {
            get
            {
                return _statusText ?? (_statusText = HciErrorCodeMapper.MapErrorCodeToString(Status) ?? "");
            }
        }

        public ConnectionHandle ConnectionHandle { get; }

        public EncryptionKeyRefreshCompleteEventArgs(ConnectionHandle connectionHandle, HciErrorCode status, IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            ConnectionHandle = connectionHandle;
            Status = status;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Status is printed twice: as mapped text, which may be empty, and as the raw enum
            // value in parentheses.
            return string.Format("{0} ConnectionHandle: {1}, Status: {2} ({3})", PacketInfoString, ConnectionHandle, StatusText, Status);
        }

    }
}
