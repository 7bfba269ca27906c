/*
 * Command response that carries a typed payload, Data, alongside the common status fields.
 * Factories create a success with status 0 and the given data, or a failure with a nonzero status
 * and no data. CreateFromData makes a success whose data StructPack unpacks from a buffer using a
 * format supplied by the caller. The copy constructor keeps another response's command, status and
 * packet info and attaches new data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class GenericResponse<T> : CommandResponseBase
    {
        public T Data { get; private set; }

        public GenericResponse(CommandOpcode command, byte status, IncomingPacketInfo packetInfo)
            : base(command, status, packetInfo)
        {
        }

        public GenericResponse(CommandResponseBase from, T newData)
            : base(from)
        {
            Data = newData;
        }

        public static GenericResponse<T> CreateSuccessResponse(CommandOpcode command, T data, IncomingPacketInfo packetInfo = null)
        {
            return new GenericResponse<T>(command, 0, packetInfo)
            {
                Data = data
            };
        }

        public static GenericResponse<T> CreateFailureResponse(CommandOpcode command, byte status, IncomingPacketInfo packetInfo = null)
        {
            // A zero status would produce a "failure" that reports IsSuccess, so it is rejected;
            // Data stays at its default for failures.
            if (status == 0)
            {
                throw new ArgumentException("HCI error code expected. Not Success.");
            }
            return new GenericResponse<T>(command, status, packetInfo);
        }

        public static GenericResponse<T> CreateFromData(CommandOpcode command, string format, byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            return new GenericResponse<T>(command, 0, packetInfo)
            {
                Data = StructPack.Unpack<T>(format, data, index)
            };
        }
    }
}
