using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.HCI;

namespace Syvonor.L2CAP.Signalling
{
    /// <summary>
    /// The peer did not answer a credit-based channel request in time.
    /// </summary>
    [Serializable]
    public class LeCreditBasedTimeoutException : HciException
    {
        public LeCreditBasedTimeoutException() { }

        public LeCreditBasedTimeoutException(string message) : base(message) { }

        public LeCreditBasedTimeoutException(string message, Exception inner) : base(message, inner) { }

        protected LeCreditBasedTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
