/*
 * Byte values of ATT response opcodes; each is its request's value in RequestCommandOpcode plus
 * one, so ReadRequest 0x0A pairs with ReadResponse 0x0B.
 */
namespace Syvonor.ATT {
    public enum ResponseOpcode : byte {
        None                        = 0x00,
        /// <summary>
        /// The value 0x01 pairs with no request value.
        /// </summary>
        ErrorResponse               = 0x01,
        ExchangeMtuResponse         = 0x03,
        FindInformationResponse     = 0x05,
        FindByTypeValueResponse     = 0x07,
        ReadByTypeResponse          = 0x09,
        ReadResponse                = 0x0B,
        ReadBlobResponse            = 0x0D,
        ReadMultipleResponse        = 0x0F,
        ReadByGroupTypeResponse     = 0x11,
        WriteResponse               = 0x13,
        PrepareWriteResponse        = 0x17,
        ExecuteWriteResponse        = 0x19,
        /// <summary>
        /// Pairs with HandleValueIndication 0x1D, hence 0x1E.
        /// </summary>
        HandleValueConfirmation     = 0x1E,
        ReadMultipleVariableResponse = 0x21
    }
}
