/*
 * Byte values of ATT request, command, notification and indication opcodes; the error-response
 * exceptions take one of these as their opCode argument.
 */
namespace Syvonor.ATT {
    public enum RequestCommandOpcode : byte {
        None                          = 0x00,
        ExchangeMtuRequest            = 0x02,
        FindInformationRequest        = 0x04,
        FindByTypeValueRequest        = 0x06,
        ReadByTypeRequest             = 0x08,
        ReadRequest                   = 0x0A,
        ReadBlobRequest               = 0x0C,
        ReadMultipleRequest           = 0x0E,
        ReadByGroupTypeRequest        = 0x10,
        WriteRequest                  = 0x12,
        /// <summary>
        /// These two sit out of numeric order: 0x52 is WriteRequest's 0x12 plus bit 0x40, and 0xD2
        /// adds bit 0x80 on top.
        /// </summary>
        WriteCommand                  = 0x52,
        SignedWriteCommand            = 0xD2,
        PrepareWriteRequest           = 0x16,
        ExecuteWriteRequest           = 0x18,
        HandleValueNotification       = 0x1B,
        HandleValueIndication         = 0x1D,
        ReadMultipleVariableRequest   = 0x20,
        MultipleHandleValueNotification = 0x23
    }
}
