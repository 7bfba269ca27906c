/*
 * Exception for the InsufficientEncryption (0x0F) error response, with the standard message and
 * serialization constructors plus one built from the request's opcode and handles.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInsufficientEncryptionException : AttErrorResponseException {
        public AttInsufficientEncryptionException() { }

        public AttInsufficientEncryptionException(string message) : base(message) { }

        public AttInsufficientEncryptionException(string message, Exception inner) : base(message, inner) { }

        protected AttInsufficientEncryptionException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Passes the three values through unchanged and adds InsufficientEncryption as the fixed
        /// code; the other constructors give no code.
        /// </summary>
        public AttInsufficientEncryptionException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                                  ConnectionHandle connectionHandle) : base(opCode,
            attributeHandle, connectionHandle, AttErrorCode.InsufficientEncryption) { }
    }
}
