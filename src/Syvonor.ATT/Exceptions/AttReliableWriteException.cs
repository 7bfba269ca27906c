/*
 * ATT exception kind with the same constructor set as AttException. The format overload formats
 * through ExceptionHelpers.SafeStringFormat first and passes the finished text to the base message
 * constructor, so the text is formatted only once.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.ATT.Exceptions
{
    [Serializable]
    public class AttReliableWriteException : AttException
    {
        public AttReliableWriteException()
        {
        }

        public AttReliableWriteException(string message) : base(message)
        {
        }

        public AttReliableWriteException(string message, Exception inner) : base(message, inner)
        {
        }

        public AttReliableWriteException(string format, params object[] args)
            : base(ExceptionHelpers.SafeStringFormat(format, args))
        {
        }

        protected AttReliableWriteException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
