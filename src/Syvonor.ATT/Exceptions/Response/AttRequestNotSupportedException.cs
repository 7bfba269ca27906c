/*
 * Exception for the RequestNotSupported (0x06) error response, with the standard exception
 * constructors and one built from request context.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttRequestNotSupportedException : AttErrorResponseException {
        public AttRequestNotSupportedException() { }

        public AttRequestNotSupportedException(string message) : base(message) { }

        public AttRequestNotSupportedException(string message, Exception inner) : base(message, inner) { }

        protected AttRequestNotSupportedException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Callers supply the request opcode plus both handles; RequestNotSupported is added as the
        /// fixed code passed to the base.
        /// </summary>
        public AttRequestNotSupportedException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                               ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.RequestNotSupported) { }
    }
}
