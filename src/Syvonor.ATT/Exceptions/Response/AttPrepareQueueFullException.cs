/*
 * Exception for the PrepareQueueFull (0x09) error, offering message, inner-exception and
 * serialization constructors plus a protocol one.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttPrepareQueueFullException : AttErrorResponseException {
        public AttPrepareQueueFullException() { }

        public AttPrepareQueueFullException(string message) : base(message) { }

        public AttPrepareQueueFullException(string message, Exception inner) : base(message, inner) { }

        protected AttPrepareQueueFullException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Forwards the opcode, attribute handle and connection handle with PrepareQueueFull; the
        /// message-only constructors leave the code to the base class.
        /// </summary>
        public AttPrepareQueueFullException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                            ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.PrepareQueueFull) { }
    }
}
