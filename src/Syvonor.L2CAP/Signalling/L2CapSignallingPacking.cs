/*
 * Builds L2CAP signalling command frames as byte arrays through StructPack. Each method passes a
 * format string, then the opcode, the caller's identifier, a length value and the command's fields
 * in order. The length value equals the byte count of the fields after it, counting two bytes for
 * each 16-bit field.
 */
using System.Runtime.CompilerServices;
using Syvonor.Core;
using Syvonor.Communication.Base.L2CAP.Response;

namespace Syvonor.L2CAP.Signalling
{
    public class L2CapSignallingPacking
    {
        public static byte[] PackDisconnectResponse(byte remoteIdentifier, ushort sourceCid, ushort destinationCid)
        {
            // The destination CID is packed before the source CID, and the length 4 covers both
            // 16-bit fields.
            return StructPack.Pack("BBH HH", (int)L2CapSignallingOpcode.DisconnectionResponse, remoteIdentifier, 4, destinationCid, sourceCid);
        }

        public static byte[] PackDisconnectRequest(byte remoteIdentifier, ushort sourceCid, ushort destinationCid)
        {
            // Same field order as the response: the destination CID first, then the source CID.
            return StructPack.Pack("BBH HH", (int)L2CapSignallingOpcode.DisconnectionRequest, remoteIdentifier, 4, destinationCid, sourceCid);
        }

        public static byte[] PackConnectionParameterResponse(byte remoteIdentifier, bool updateAccepted)
        {
            // An accepted update maps to result 0 and a rejected one to 1; the value is cast to
            // ushort to fill the single 16-bit field counted by length 0x02.
            var result = updateAccepted ? 0 : 1;
            return StructPack.Pack("BBH H", (int)L2CapSignallingOpcode.ConnectionParameterUpdateResponse, remoteIdentifier, 0x02, (ushort)result);
        }

        public static byte[] PackLeCreditBasedConnectionRequest(ushort remoteIdentifier, ushort lePsm, ushort sourceCid, ushort maxSduSize, ushort maxPduSize, ushort initialCredits)
        {
            // Length 0x0A is ten bytes: five 16-bit fields for the PSM, source CID, SDU size, PDU
            // size and initial credits.
            return StructPack.Pack("BBH HHHHH", (int)L2CapSignallingOpcode.LeCreditBasedConnectionRequest, remoteIdentifier, 0x0A, lePsm,
                sourceCid, maxSduSize, maxPduSize, initialCredits);
        }

        public static byte[] PackLeCreditBasedConnectionResponse(ushort remoteIdentifier, ushort destinationCid, ushort maxSduSize, ushort maxPduSize, ushort initialCredits, LeCreditBasedConnectionResult result)
        {
            // The result enum is packed last as an int after the four 16-bit fields, and the
            // length 0x0A counts all five.
            return StructPack.Pack("BBH HHHHH", (int)L2CapSignallingOpcode.LeCreditBasedConnectionResponse, remoteIdentifier, 0x0A,
                destinationCid, maxSduSize, maxPduSize, initialCredits, (int)result);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] PackLeFlowControlCreditEvent(byte remoteIdentifier, ushort sourceCid, ushort credits)
        {
            return StructPack.Pack("BBH HH", (int)L2CapSignallingOpcode.LeFlowControlCredit, remoteIdentifier, 0x04, sourceCid, credits);
        }
        
        public static byte[] PackCommandRejectInvalidCidResponse(byte remoteIdentifier, ushort sourceCid, ushort localCid)
        {
            // Reason code 0x0002 is followed by the local CID and then the source CID, so the
            // length is 6.
            return StructPack.Pack("BBH HHH", (int)L2CapSignallingOpcode.CommandReject, remoteIdentifier, 0x06, 0x0002, localCid, sourceCid);
        }
        
        public static byte[] PackCommandRejectResponse(byte remoteIdentifier)
        {
            // Reason 0x0000 with no reject data, so the length 0x02 counts only the reason field.
            return StructPack.Pack("BBH H", (int)L2CapSignallingOpcode.CommandReject, remoteIdentifier, 0x02, 0x0000);
        }
    }
}
