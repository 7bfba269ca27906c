/*
 * Minimal command response that holds only an opcode and a status byte. Factories build a success
 * with status 0 or a failure with a nonzero status and no packet info, or read the status from one
 * byte of a buffer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
    public class HciStatusResponse : CommandResponseBase
    {
        public HciStatusResponse(CommandOpcode command, byte status, IncomingPacketInfo packetInfo) : base(command, status, packetInfo)
        {
        }

        public static HciStatusResponse CreateSuccessResponse(CommandOpcode command)
        {
            return new HciStatusResponse(command, 0, null);
        }

        public static HciStatusResponse CreateSuccessResponse(CommandOpcode command, IncomingPacketInfo packetInfo)
        {
            return new HciStatusResponse(command, 0, packetInfo);
        }

        public static HciStatusResponse CreateFailureResponse(CommandOpcode command, byte status)
        {
            if (status == 0)
            {
                throw new ArgumentException("HCI error code expected. Not Success", nameof(status));
            }
            return new HciStatusResponse(command, status, null);
        }

        public static HciStatusResponse CreateFromData(CommandOpcode command, byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Reads the single byte at index as the status; an index outside the array throws
            // IndexOutOfRangeException.
            return new HciStatusResponse(command, data[index], packetInfo);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            if (IsSuccess)
            {
                return $"{nameof(HciStatusResponse)} ({Command}): [IsSuccess]";
            }
            // Failures print StatusMessage, for example "Hardware Failure (0x3)" for status 3,
            // followed by the packet info or its placeholder.
            return $"{nameof(HciStatusResponse)} ({Command}): [Failure, {nameof(Status)}: {StatusMessage}  ({PacketInfoString})]";
        }
    }
}
