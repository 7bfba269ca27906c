/*
 * Exception type for GAP-level failures such as a missing service or characteristic, or a value
 * that cannot be decoded.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.GAP
{
    [Serializable]
    public class GapException : Exception
    {
        public GapException()
        {
        }

        public GapException(string message) : base(message)
        {
        }

        /// <summary>
        /// A call with a message and an exception binds here rather than to the params overload,
        /// because Exception is the more specific parameter type.
        /// </summary>
        public GapException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Formats the message through the helper, as in the unrecognized central address
        /// resolution value case.
        /// </summary>
        public GapException(string format, params object[] args) 
            : base(ExceptionHelpers.SafeStringFormat(format, args))
        {
        }

        protected GapException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
