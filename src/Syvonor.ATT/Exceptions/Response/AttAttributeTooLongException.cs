/*
 * Error-response exception that AttErrorCodeToExceptionMapper builds for
 * AttErrorCode.AttributeNotLong. Its context constructor fixes that code, and the base takes
 * Message from AttErrorCodeMapper. The message-only constructors leave the opcode, error code and
 * handles at their defaults.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response
{
    [Serializable]
    public class AttAttributeTooLongException : AttErrorResponseException
    {
        public AttAttributeTooLongException()
        {
        }

        public AttAttributeTooLongException(string message) : base(message)
        {
        }

        public AttAttributeTooLongException(string message, Exception inner) : base(message, inner)
        {
        }

        protected AttAttributeTooLongException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public AttAttributeTooLongException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                            ConnectionHandle connectionHandle)
            : base(opCode, attributeHandle, connectionHandle, AttErrorCode.AttributeNotLong)
        {
        }
    }
}
