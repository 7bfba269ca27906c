/*
 * Exception representing the UnlikelyError (0x0E) code; like its siblings, it derives from
 * AttErrorResponseException and adds no members of its own.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttUnlikelyErrorException : AttErrorResponseException {
        public AttUnlikelyErrorException() { }

        public AttUnlikelyErrorException(string message) : base(message) { }

        public AttUnlikelyErrorException(string message, Exception inner) : base(message, inner) { }

        protected AttUnlikelyErrorException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Passes the opcode, attribute handle and connection handle straight to the base, with
        /// UnlikelyError fixed as the code.
        /// </summary>
        public AttUnlikelyErrorException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                         ConnectionHandle connectionHandle) : base(opCode, attributeHandle,
            connectionHandle, AttErrorCode.UnlikelyError) { }
    }
}
