/*
 * Exception for the InvalidHandle (0x01) error response, with message, inner-exception,
 * serialization and protocol constructors.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInvalidHandleException : AttErrorResponseException {
        public AttInvalidHandleException() { }

        public AttInvalidHandleException(string message) : base(message) { }

        public AttInvalidHandleException(string message, Exception inner) : base(message, inner) { }

        protected AttInvalidHandleException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Takes the request opcode, the attribute handle involved and the connection handle, and
        /// hands them to the base alongside InvalidHandle.
        /// </summary>
        public AttInvalidHandleException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                         ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.InvalidHandle) { }
    }
}
