/*
 * Exception for InvalidAttributeValueLength (0x0D), which AttErrorCode also names
 * InvalidAttributeLength; the constructors mirror those of the other response exceptions.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInvalidAttributeValueLengthException : AttErrorResponseException {
        public AttInvalidAttributeValueLengthException() { }

        public AttInvalidAttributeValueLengthException(string message) : base(message) { }

        public AttInvalidAttributeValueLengthException(string message, Exception inner) : base(message, inner) { }

        protected AttInvalidAttributeValueLengthException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Supplies 0x0D to the base; because InvalidAttributeLength shares that value, either enum
        /// name yields the same byte passed here.
        /// </summary>
        public AttInvalidAttributeValueLengthException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                                       ConnectionHandle connectionHandle) : base(opCode,
            attributeHandle, connectionHandle, AttErrorCode.InvalidAttributeValueLength) { }
    }
}
