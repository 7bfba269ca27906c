/*
 * Exception representing the InvalidOffset (0x07) error; the protected constructor lets the
 * runtime rebuild instances from serialized data.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInvalidOffsetException : AttErrorResponseException {
        public AttInvalidOffsetException() { }

        public AttInvalidOffsetException(string message) : base(message) { }

        public AttInvalidOffsetException(string message, Exception inner) : base(message, inner) { }

        protected AttInvalidOffsetException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Uses the same argument order as the other response exceptions, with InvalidOffset
        /// appended as the fourth base argument.
        /// </summary>
        public AttInvalidOffsetException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                         ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.InvalidOffset) { }
    }
}
