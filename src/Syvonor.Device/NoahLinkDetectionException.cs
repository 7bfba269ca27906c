using System;
using System.Runtime.Serialization;

namespace Syvonor.Device
{
    /// <summary>
    /// The attached dongles could not be listed.
    /// </summary>
    [Serializable]
    public class NoahLinkDetectionException : Exception
    {
        public NoahLinkDetectionException(string message) : base(message) { }

        public NoahLinkDetectionException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Rebuilds the exception from serialized data, which the runtime needs for a
        /// [Serializable] exception.
        /// </summary>
        protected NoahLinkDetectionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
