using System;
using System.Runtime.Serialization;

namespace Syvonor.Domain.DataTypes
{
    /// <summary>
    /// An exception that indicates that a data type could not be
    /// decoded or is outside the expected bounds.
    /// </summary>
    [Serializable]
    public class DecodeDataTypeException : Exception
    {
        /// <summary>
        /// Constructor for the exception.
        /// </summary>
        public DecodeDataTypeException() {}

        /// <summary>
        /// Constructor for the exception with a message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public DecodeDataTypeException(string message)
            : base(message)
        {}

        /// <summary>
        /// Constructor for the exception with a message and replacement arguments.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="args">The arguments (if any) for the message.</param>
        public DecodeDataTypeException(string message, params object[] args)
            : base(string.Format(message, args))
        {}

        /// <summary>
        /// Constructor for the exception with a message and an inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="inner">An inner exception that is causing this exception to be thrown.</param>
        public DecodeDataTypeException(string message, Exception inner)
            : base(message, inner)
        {}

        /// <summary>
        /// Constructor used for deserialization.
        /// </summary>
        /// <param name="info">Info</param>
        /// <param name="context">Context</param>
        protected DecodeDataTypeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {}
    }
}
