/*
 * Builds raw ATT PDUs as byte arrays, with one static, stateless method per request, command,
 * notification, indication or response. Each PDU starts with its opcode byte, followed by that
 * PDU's fields. Most methods hand StructPack.Pack a format string whose letters line up, in order,
 * with the arguments after it; the two plain write methods lay out the bytes by hand instead.
 * UUIDs pass through AttHelpers.UUidToByteArrayForTransport, which reverses 128-bit ones, and the
 * error-response helpers all go through CreateAttErrorResponse.
 */
using System.Runtime.CompilerServices;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.ATT
{
    // https://www.bluetooth.com/specifications/bluetooth-core-specification
    public class AttProtocolPacking
    {
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static byte[] PackExchangeMtuRequest(ushort requestedMtuSize)
        {
            // Packs the opcode, then the requested MTU. The size is not checked here against
            // AttConsts.MinMTUSize or MaxMTUSize.
            return StructPack.Pack( "BH", RequestCommandOpcode.ExchangeMtuRequest, requestedMtuSize );
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackFindInformationRequest(AttributeHandle startHandle, AttributeHandle endHandle)
            {
            // The start handle precedes the end handle, matching the two H letters in order.
            return StructPack.Pack("BHH", RequestCommandOpcode.FindInformationRequest, startHandle, endHandle);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackFindByTypeValueRequest(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeType,
                                                        byte[] value)
            {
            // The layout is opcode, start handle, end handle, the type UUID bytes (reversed if
            // 128-bit), then the value bytes.
            return StructPack.Pack("BHHbb", RequestCommandOpcode.FindByTypeValueRequest, startHandle, endHandle,
                                   AttHelpers.UUidToByteArrayForTransport(attributeType), value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackReadRequest(AttributeHandle attributeHandle)
            {
            return StructPack.Pack("BH", RequestCommandOpcode.ReadRequest, attributeHandle);
            }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackReadByTypeRequest(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeType)
        {
            // Same as the find-by-type-value layout, without the trailing value.
            return StructPack.Pack("BHHb", RequestCommandOpcode.ReadByTypeRequest, startHandle, endHandle, AttHelpers.UUidToByteArrayForTransport(attributeType));
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackReadByGroupTypeRequest(AttributeHandle startHandle, AttributeHandle endHandle,
                                                        Uuid attributeGroupType)
            {
            return StructPack.Pack("BHHb", RequestCommandOpcode.ReadByGroupTypeRequest, startHandle, endHandle,
                                   AttHelpers.UUidToByteArrayForTransport(attributeGroupType));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackReadBlobRequest(AttributeHandle attributeHandle, int offset)
            {
            // The int offset is packed right after the handle, using the same H letter that is
            // used for 2-byte handles.
            return StructPack.Pack("BHH", RequestCommandOpcode.ReadBlobRequest, attributeHandle, offset);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackReadMultipleRequest(params AttributeHandle[] attributeHandles)
        {
            // Handles become ushort via ToUInt16 with a null format provider and are passed as one
            // array for the h letter. For example, three handles give the opcode followed by three
            // handle values.
            return StructPack.Pack("Bh", RequestCommandOpcode.ReadMultipleRequest, System.Array.ConvertAll(attributeHandles, item => item.ToUInt16(null)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackReadMultipleVariableRequest(AttributeHandle[] attributeHandles)
        {
            // Same layout as PackReadMultipleRequest with a different opcode. This one takes an
            // explicit array rather than params.
            return StructPack.Pack("Bh", RequestCommandOpcode.ReadMultipleVariableRequest, System.Array.ConvertAll(attributeHandles, item => item.ToUInt16(null)));
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static byte[] PackWriteRequest( AttributeHandle attributeHandle, byte[] data )
        {
            // Once opcode and handle have been packed, just pack data in little endian.
            ushort handle = attributeHandle.Value;
            int dataLength = data.Length;
            // Allocates three header bytes, the opcode plus the 2-byte handle, the same count as
            // AttConsts.AttHeaderSize. A null data array fails at data.Length before this line.
            var request = new byte[3 + dataLength];
            request[0] = (byte)RequestCommandOpcode.WriteRequest;
            // Low byte first: handle 0x0102 with data {0xAA} gives {opcode, 0x02, 0x01, 0xAA}.
            request[1] = (byte)(handle & 0xFF);
            request[2] = (byte)(handle >> 8);
            // The data bytes follow unchanged from index 3.
            System.Array.Copy(data, 0, request, 3, dataLength);
            return request;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackWriteCommand( AttributeHandle attributeHandle, byte[] data )
        {
            // Once opcode and handle have been packed, just pack data in little endian.
            ushort handle = attributeHandle.Value;
            int dataLength = data.Length;
            var request = new byte[3 + dataLength];
            // Identical layout to PackWriteRequest; only the opcode byte differs.
            request[0] = (byte)RequestCommandOpcode.WriteCommand;
            request[1] = (byte)(handle & 0xFF);
            request[2] = (byte)(handle >> 8);
            System.Array.Copy( data, 0, request, 3, dataLength );
            return request;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackWriteSignedCommand(AttributeHandle attributeHandle, byte[] data, byte[] signature)
        {
            // Data, then signature, each packed whole after the handle.
            return StructPack.Pack("BHbb", RequestCommandOpcode.SignedWriteCommand, attributeHandle, data, signature);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackPrepareWriteRequest(AttributeHandle attributeHandle, ushort offset, byte[] data)
        {
            // Here the offset is a ushort, unlike the int offset of PackReadBlobRequest.
            return StructPack.Pack("BHHb", RequestCommandOpcode.PrepareWriteRequest, attributeHandle, offset, data);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackExecuteWriteRequest(bool writeAllPendingData)
        {
            // True packs 0x01 and false packs 0x00 as the single flag byte.
            return StructPack.Pack("BB", RequestCommandOpcode.ExecuteWriteRequest, writeAllPendingData ? 0x01 : 0x00);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackNotificationRequest(AttributeHandle attributeHandle, byte[] data)
        {
            // Notification and indication share this layout and differ only in opcode.
            return StructPack.Pack("BHb", RequestCommandOpcode.HandleValueNotification, attributeHandle, data);
        }

        /// <summary>Packs the attribute handle and data into the following packet structure: AttributeHandle (2 bytes)+ Length (2 bytes)+ Value</summary>
        /// <param name="attributeHandle">The attribute handle.</param>
        /// <param name="data">The data.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackHandleValuePair(AttributeHandle attributeHandle, byte[] data)
        {
            // No opcode here: the handle, a 2-byte length taken from data.Length, then the data.
            // For example, 3 data bytes give the handle, 3, then those 3 bytes.
            return StructPack.Pack("HHb", attributeHandle, data.Length, data);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackIndicationRequest(AttributeHandle attributeHandle, byte[] data)
        {
            return StructPack.Pack("BHb", RequestCommandOpcode.HandleValueIndication, attributeHandle, data);
        }


        public static byte[] PackExchangeMtuSizeResponse(ushort mtuSize)
        {
            // The opcode is cast to ushort to fit the generic Pack<ushort> call, while the format
            // still gives it a B letter.
            return StructPack.Pack<ushort>("B H", (ushort) ResponseOpcode.ExchangeMtuResponse, mtuSize);
        }

        /// <summary>Creates an ATT attribute error response based on the requested opcode, the error reason and the attribute.</summary>
        /// <param name="opcode">The opcode.</param>
        /// <param name="errorReason">The error reason.</param>
        /// <param name="attributeHandle">The attribute handle.</param>
        /// <returns>Error packet byte array.</returns>
        public static byte[] CreateAttErrorResponse(RequestCommandOpcode opcode, AttErrorCode errorReason,
                                                    AttributeHandle? attributeHandle)
        {
            // The order is the error-response opcode, the failing request's opcode as one byte,
            // the handle (or 0 when none is given), then the error code as one byte.
            return StructPack.Pack("BBHB", ResponseOpcode.ErrorResponse, (byte) opcode,
                                   attributeHandle.HasValue ? attributeHandle.Value.Value : (ushort) 0, (byte) errorReason);
        }

        public static byte[] AttErrorResponseInvalidPdu(RequestCommandOpcode? opcode = null)
        {
            // With no opcode, GetValueOrDefault gives the enum's zero value, so the request-opcode
            // byte is 0. The handle is always 0.
            return CreateAttErrorResponse(opcode.GetValueOrDefault(), AttErrorCode.InvalidPdu, null);
        }

        public static byte[] AttErrorResponseRequestNotSupported(RequestCommandOpcode opcode)
        {
            // The handle field is always 0 for this response.
            return CreateAttErrorResponse(opcode, AttErrorCode.RequestNotSupported, null);
        }
    }
}
