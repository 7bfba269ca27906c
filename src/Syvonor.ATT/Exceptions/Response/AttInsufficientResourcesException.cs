/*
 * Exception for AttErrorCode.InsufficientResources (0x11) responses, following the same
 * constructor pattern as the other response exceptions: message, inner exception, serialization
 * and protocol context.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInsufficientResourcesException : AttErrorResponseException {
        public AttInsufficientResourcesException() { }

        public AttInsufficientResourcesException(string message) : base(message) { }

        public AttInsufficientResourcesException(string message, Exception inner) : base(message, inner) { }

        protected AttInsufficientResourcesException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Protocol constructor: forwards the opcode and both handles to the base, with
        /// InsufficientResources as the fixed error code.
        /// </summary>
        public AttInsufficientResourcesException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                                 ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.InsufficientResources) { }
    }
}
