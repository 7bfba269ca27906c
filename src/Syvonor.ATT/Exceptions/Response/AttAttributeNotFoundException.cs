/*
 * Error-response exception for AttErrorCode.AttributeNotFound. Its context constructor fixes that
 * code, so AttErrorCodeToExceptionMapper passes only the opcode, attribute handle and connection
 * handle, and the base sets Message from AttErrorCodeMapper. The message-only constructors leave
 * the opcode, error code and handles at their defaults.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response
{
    [Serializable]
    public class AttAttributeNotFoundException : AttErrorResponseException
    {
        public AttAttributeNotFoundException()
        {
        }

        public AttAttributeNotFoundException(string message) : base(message)
        {
        }

        public AttAttributeNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }

        protected AttAttributeNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public AttAttributeNotFoundException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                             ConnectionHandle connectionHandle)
            : base(opCode, attributeHandle, connectionHandle, AttErrorCode.AttributeNotFound)
        {
        }
    }
}
