/*
 * An internal exception type that adds no fields or behaviour to Exception, so catch blocks can
 * tell it apart only by its type.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.Communication.Base.ATT
{
    [Serializable]
    internal class AttLayerInvalidatedException : Exception
    {
        public AttLayerInvalidatedException() { }

        public AttLayerInvalidatedException(string message) : base(message) { }

        public AttLayerInvalidatedException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Serialization constructor, needed so the [Serializable] type can be rebuilt by a
        /// formatter.
        /// </summary>
        protected AttLayerInvalidatedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
