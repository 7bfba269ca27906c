/*
 * Reports an encryption change on a connection: the handle, the HCI status code with its success
 * test, and the new EncryptionStatus, plus a text form of the status that is cached for ToString.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public class EncryptionChangedEventArgs : HciEventArgs
    {
        public HciErrorCode Status { get; }
        /// <summary>
        /// True only when Status equals HciErrorCode.Success; any other code, unknown ones
        /// included, reads as failure.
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
                // Mapped once on first read; a null mapping is cached as an empty string so later
                // reads skip the mapper.
                return _statusText ?? (_statusText = HciErrorCodeMapper.MapErrorCodeToString(Status) ?? "");
            }
        }
        public ConnectionHandle ConnectionHandle { get; }
        public EncryptionStatus EncryptionStatus { get; }

        public EncryptionChangedEventArgs(ConnectionHandle connectionHandle, HciErrorCode status, EncryptionStatus encryptionStatus, IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            ConnectionHandle = connectionHandle;
            Status = status;
            EncryptionStatus = encryptionStatus;
        }

        public override string ToString()
        {
            return string.Format("{0} ConnectionHandle: {1}, Status Code: {2} ({3}), Encryption Status: {4}",
                PacketInfoString, ConnectionHandle, StatusText, Status, EncryptionStatus);
        }
    }

}
