/*
 * Exception representing the InsufficientEncryptionKeySize (0x0C) error; apart from the standard
 * exception constructors, it offers one that takes a request opcode, an attribute handle and a
 * connection handle.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response {
    [Serializable]
    public class AttInsufficientEncryptionKeySizeException : AttErrorResponseException {
        public AttInsufficientEncryptionKeySizeException() { }

        public AttInsufficientEncryptionKeySizeException(string message) : base(message) { }

        public AttInsufficientEncryptionKeySizeException(string message, Exception inner) : base(message, inner) { }

        protected AttInsufficientEncryptionKeySizeException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        /// <summary>
        /// Code 0x0C is hard-wired here to match the exception type, so a caller cannot pair this
        /// class with another code.
        /// </summary>
        public AttInsufficientEncryptionKeySizeException(RequestCommandOpcode opCode, AttributeHandle attributeHandle,
                                                         ConnectionHandle connectionHandle) : base(opCode,
            attributeHandle, connectionHandle, AttErrorCode.InsufficientEncryptionKeySize) { }
    }
}
