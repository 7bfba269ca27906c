/*
 * Declares a serializable exception derived from HciException, with the usual exception
 * constructors plus one that builds its message from a format string and arguments.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;

namespace Syvonor.L2CAP {
    [Serializable]
    public class DynamicChannelOutOfCreditsException : HciException {
        public DynamicChannelOutOfCreditsException() { }

        public DynamicChannelOutOfCreditsException(string message)
            : base(message) { }

        public DynamicChannelOutOfCreditsException(string format, params object[] args)
            : base(ExceptionHelpers.SafeStringFormat(format, args)) { }

        public DynamicChannelOutOfCreditsException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// The runtime calls this when deserializing the exception, and it hands the stored state
        /// to the base class to restore.
        /// </summary>
        protected DynamicChannelOutOfCreditsException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
