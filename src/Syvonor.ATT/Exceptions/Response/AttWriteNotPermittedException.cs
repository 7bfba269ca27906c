/*
 * Exception for the WriteNotPermitted (0x03) error response, the write-side counterpart of the
 * ReadNotPermitted exception, with the same constructors.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttWriteNotPermittedException : AttErrorResponseException {
        public AttWriteNotPermittedException() { }

        public AttWriteNotPermittedException(string message) : base(message) { }

        public AttWriteNotPermittedException(string message, Exception inner) : base(message, inner) { }

        protected AttWriteNotPermittedException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Pins the code at WriteNotPermitted; a lambda with this parameter list that calls this
        /// constructor fits the MapAndGetAttException delegate.
        /// </summary>
        public AttWriteNotPermittedException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                             ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.WriteNotPermitted) { }
    }
}
