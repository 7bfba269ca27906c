/*
 * Error-response exception tied to AttErrorCode.InsufficientAuthorization (0x08). Besides the
 * standard message and serialization constructors, it has one taking a request opcode, an
 * attribute handle and a connection handle.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInsufficientAuthorzationException : AttErrorResponseException {
        public AttInsufficientAuthorzationException() { }

        public AttInsufficientAuthorzationException(string message) : base(message) { }

        public AttInsufficientAuthorzationException(string message, Exception inner) : base(message, inner) { }

        protected AttInsufficientAuthorzationException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// This is the only constructor that supplies a code; it pins 0x08, so callers pass just
        /// the request opcode and the handles.
        /// </summary>
        public AttInsufficientAuthorzationException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                                    ConnectionHandle connectionHandle) : base(opCode,
            attributeHandle, connectionHandle, AttErrorCode.InsufficientAuthorization) { }
    }
}
