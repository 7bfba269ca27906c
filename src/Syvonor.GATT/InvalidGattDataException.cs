/*
 * Raised by GattEntityFactory and GattHelpers.ReadGattUuid when parsed GATT data cannot become an
 * entity or uuid. A call with an Exception as the second argument binds to the inner-exception
 * constructor, and any other extra arguments go to the format overload.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.GATT
{
    [Serializable]
    public class InvalidGattDataException : GattException
    {
        public InvalidGattDataException() { }
        public InvalidGattDataException(string message) : base(message) { }
        public InvalidGattDataException(string message, Exception inner) : base(message, inner) { }
        public InvalidGattDataException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args)) { }
        protected InvalidGattDataException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
