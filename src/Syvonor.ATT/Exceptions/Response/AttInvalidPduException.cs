/*
 * Exception for the InvalidPDU (0x04) code, which is also reachable as AttErrorCode.InvalidPdu. It
 * is built with the usual exception constructors or from a request opcode and handles.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInvalidPduException : AttErrorResponseException {
        public AttInvalidPduException() { }

        public AttInvalidPduException(string message) : base(message) { }

        public AttInvalidPduException(string message, Exception inner) : base(message, inner) { }

        protected AttInvalidPduException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Fixes the code at 0x04; the spelling used here, InvalidPDU, has the same value as
        /// InvalidPdu.
        /// </summary>
        public AttInvalidPduException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                      ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.InvalidPDU) { }
    }
}
