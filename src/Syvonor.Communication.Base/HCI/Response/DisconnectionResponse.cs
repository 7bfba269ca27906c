/*
 * Response to the Disconnect command, carrying the connection handle and the disconnect reason
 * byte. ReasonText maps the reason through HciErrorCodeMapper on first read and caches the result.
 * Failures that carry only a nonzero status come from CreateErrorResponse, and CreateFromData
 * unpacks a buffer with StructPack.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class DisconnectionResponse : CommandResponseBase
    {
        private string _reasonText;

        public ConnectionHandle ConnectionHandle { get; }

        public byte Reason { get; }

        public string ReasonText
        {
            get
            {
                // Example: reason 0x13 gives "Remote User Terminated Connection (0x13)".
                return _reasonText ?? (_reasonText = string.Format("{0} (0x{1:X})",
                           HciErrorCodeMapper.MapErrorCodeToString(Reason), Reason));
            }
        }

        public DisconnectionResponse(byte status, ConnectionHandle connectionHandle, byte reason)
            : base(CommandOpcode.Disconnect, status, null, connectionHandle.Value)
        {
            ConnectionHandle = connectionHandle;
            Reason = reason;
        }

        /// <summary>
        /// Used only for failures, so Reason is 0 and ConnectionHandleValue is -1; ReasonText then
        /// reads "Success (0x0)" even though Status is nonzero.
        /// </summary>
        DisconnectionResponse(byte status)
            : base(CommandOpcode.Disconnect, status, null)
        {
        }

        public static DisconnectionResponse CreateErrorResponse(byte status)
        {
            if (status == 0)
            {
                throw new ArgumentException("Status <> 0 expected", nameof(status));
            }
            return new DisconnectionResponse(status);
        }

        public static DisconnectionResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            return StructPack.Unpack<DisconnectionResponse>("Bx(H)B", data, index, typeof(ConnectionHandle));
        }

        public override string ToString()
        {
            return $"{nameof(DisconnectionResponse)}: [{nameof(IsSuccess)}: {IsSuccess}, {nameof(ConnectionHandle)}: {ConnectionHandle}, {nameof(Reason)}: {ReasonText}]";
        }
    }
}
