/*
 * GattException subtype with the same constructor set, including the formatted-message overload
 * through ExceptionHelpers.SafeStringFormat and the protected serialization constructor, so a
 * catch of GattException also catches it.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.GATT
{
    [Serializable]
    public class GattNotFoundException : GattException
    {
        public GattNotFoundException() { }
        public GattNotFoundException(string message) : base(message) { }
        public GattNotFoundException(string message, Exception inner) : base(message, inner) { }
        public GattNotFoundException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args)) { }
        protected GattNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
