/*
 * GattException subtype with message, message-plus-inner and serialization constructors only;
 * unlike its siblings it has no params format overload, so callers must format arguments
 * themselves.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.GATT
{
    [Serializable]
    public class GattServerException : GattException
    {
        public GattServerException() { }
        public GattServerException(string message) : base(message) { }
        public GattServerException(string message, Exception inner) : base(message, inner) { }
        protected GattServerException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
