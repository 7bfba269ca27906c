/*
 * A serializable exception type that adds no members of its own; its four constructors pass a
 * message, an inner exception or serialization data straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.Communication.IoC
{
    [Serializable]
    public class ActivationException : Exception
    {
        public ActivationException()
        {
        }

        public ActivationException(string message) : base(message)
        {
        }

        public ActivationException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ActivationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
