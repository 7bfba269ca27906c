/*
 * Byte codes of the signalling commands handled here; handlers switch on them and use them as
 * response-queue keys. None is zero.
 */
namespace Syvonor.L2CAP.Signalling
{
    public enum L2CapSignallingOpcode : byte
    {
        None = 0,
        CommandReject = 0x01,
        DisconnectionRequest = 0x06,
        DisconnectionResponse = 0x07,
        ConnectionParameterUpdateRequest = 0x12,
        ConnectionParameterUpdateResponse = 0x13,
        LeCreditBasedConnectionRequest = 0x14,
        LeCreditBasedConnectionResponse = 0x15,
        LeFlowControlCredit = 0x16,
    }
}
