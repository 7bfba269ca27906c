/*
 * Base exception for the ATT layer. It has the usual message and inner-exception constructors, a
 * format-plus-arguments one that formats through ExceptionHelpers.SafeStringFormat, and the
 * serialization constructor that [Serializable] needs.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.ATT.Exceptions
{
    [Serializable]
    public class AttException : Exception
    {
        public AttException()
        {
        }

        public AttException(string message) : base(message)
        {
        }

        public AttException(string message, Exception inner) : base(message, inner)
        {
        }

        public AttException(string format, params object[] args)
            : base(ExceptionHelpers.SafeStringFormat(format, args))
        {
        }

        protected AttException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
