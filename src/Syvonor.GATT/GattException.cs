/*
 * Base exception for the GATT error types declared beside it. The format overload builds its
 * message through ExceptionHelpers.SafeStringFormat, and the protected constructor follows the
 * usual serialization pattern for [Serializable] exceptions.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.GATT
{
    [Serializable]
    public class GattException : Exception
    {
        public GattException() { }
        public GattException(string message) : base(message) { }
        public GattException(string message, Exception inner) : base(message, inner) { }
        public GattException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args)) { }
        protected GattException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
