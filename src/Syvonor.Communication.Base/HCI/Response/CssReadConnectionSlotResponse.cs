/*
 * Response to the vendor read-connection-slot command, carrying the connection handle and the slot
 * index. CreateFromData builds it from a byte buffer with StructPack and then attaches the packet
 * info, because the constructor passes null for it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class CssReadConnectionSlotResponse : CommandResponseBase
    {
        public ConnectionHandle ConnectionHandle { get; }
        public ushort SlotIndex { get; }

        /// <summary>
        /// This uses the base constructor without a handle, so ConnectionHandleValue stays -1 even
        /// though ConnectionHandle is set.
        /// </summary>
        public CssReadConnectionSlotResponse(byte status, ConnectionHandle connectionHandle, ushort slotIndex) :
            base(CommandOpcode.VendorCssReadConnSlotCommand, status, null)
        {
            ConnectionHandle = connectionHandle;
            SlotIndex = slotIndex;
        }

        public static CssReadConnectionSlotResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var response = StructPack.Unpack<CssReadConnectionSlotResponse>("Bx(H)H", data, index, typeof(ConnectionHandle));
            // PacketInfo has a protected setter, so it is assigned here after unpacking rather
            // than through the constructor.
            response.PacketInfo = packetInfo;

            return response;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return ("ConnectionStrictSchedulingResponse:\r\n" +
                    $"\tSuccess : {IsSuccess}\r\n" +
                    $"\tSlotIndex : {SlotIndex}\r\n" +
                    $"\tConnectionHandle : {ConnectionHandle}");
        }
    }
}
