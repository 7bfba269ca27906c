/*
 * Error-response exception for AttErrorCode.InsufficientAuthentication, built by
 * AttErrorCodeToExceptionMapper through the context constructor. That constructor fixes the code
 * and lets the base take Message from AttErrorCodeMapper. The message-only constructors leave the
 * opcode, error code and handles at their defaults, and the protected constructor restores the
 * values the base class serialized.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response
{
    [Serializable]
    public class AttInsufficientAuthenticationException : AttErrorResponseException
    {
        public AttInsufficientAuthenticationException()
        {
        }

        public AttInsufficientAuthenticationException(string message) : base(message)
        {
        }

        public AttInsufficientAuthenticationException(string message, Exception inner) : base(message, inner)
        {
        }

        protected AttInsufficientAuthenticationException(SerializationInfo info, StreamingContext context) : base(info,
            context)
        {
        }

        public AttInsufficientAuthenticationException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                                      ConnectionHandle connectionHandle)
            : base(opCode, attributeHandle, connectionHandle, AttErrorCode.InsufficientAuthentication)
        {
        }
    }
}
