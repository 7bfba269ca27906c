/*
 * Factory signature matching the exception classes' opcode, attribute handle and connection handle
 * constructors.
 */
using Syvonor.ATT.Exceptions.Response;
using Syvonor.Core.Domain;

namespace Syvonor.ATT {
    public delegate AttErrorResponseException MapAndGetAttException(
        RequestCommandOpcode attOpcode, AttributeHandle attributeHandle, ConnectionHandle connectionHandle);
}
