/*
 * Exception for ReadNotPermitted (0x02). Its serialization constructor is protected, so it is
 * reached by the runtime and by subclasses; everyday code picks a message overload or the protocol
 * overload.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttReadNotPermittedException : AttErrorResponseException {
        public AttReadNotPermittedException() { }

        public AttReadNotPermittedException(string message) : base(message) { }

        public AttReadNotPermittedException(string message, Exception inner) : base(message, inner) { }

        protected AttReadNotPermittedException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Binds the opcode and handles to the code ReadNotPermitted in a single base call.
        /// </summary>
        public AttReadNotPermittedException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                            ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.ReadNotPermitted) { }
    }
}
