/*
 * GattException subtype with the same constructor set as its siblings; BTUUID throws it when a
 * uuid string or byte array has the wrong length, with the bad length formatted into the message.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.GATT
{
    [Serializable]
    public class GattParseException : GattException
    {
		public GattParseException() { }
		public GattParseException(string message) : base(message) { }
		public GattParseException(string message, Exception inner) : base(message, inner) { }
        public GattParseException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args)) { }
		protected GattParseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
