/*
 * Exception for the UnsupportedGroupType (0x10) error, using the same five-constructor layout as
 * the other response exceptions.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttUnsupportedGroupTypeException : AttErrorResponseException {
        public AttUnsupportedGroupTypeException() { }

        public AttUnsupportedGroupTypeException(string message) : base(message) { }

        public AttUnsupportedGroupTypeException(string message, Exception inner) : base(message, inner) { }

        protected AttUnsupportedGroupTypeException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// The opcode, attribute handle and connection handle arrive as given; this constructor
        /// contributes only the fixed code UnsupportedGroupType.
        /// </summary>
        public AttUnsupportedGroupTypeException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                                ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.UnsupportedGroupType) { }
    }
}
