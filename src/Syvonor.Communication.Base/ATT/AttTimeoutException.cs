/*
 * A public exception type that adds nothing to Exception beyond its name, so callers catch it by
 * type alone.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.Communication.Base.ATT
{
    [Serializable]
    public class AttTimeoutException : Exception
    {
        public AttTimeoutException() { }

        public AttTimeoutException(string message) : base(message) { }

        public AttTimeoutException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Serialization constructor that restores the message and inner exception through the base
        /// class.
        /// </summary>
        protected AttTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
