/*
 * An exception type deriving from Exception directly, not from HciException, so a catch block for
 * HciException does not catch it; it holds no state beyond the base message and inner exception.
 */
using Syvonor.Communication.Base.HCI;
using System;
using System.Runtime.Serialization;
using System.Security;

#pragma warning disable 1591
namespace Syvonor.HCI.Exceptions
{
    [Serializable]
    public class HciInvalidOperationException : Exception
    {
        #region Constructors
        public HciInvalidOperationException()
        {
        }
        public HciInvalidOperationException(string message)
            : base(message)
        {
        }
        public HciInvalidOperationException(string message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// Builds the message by passing format and args through SafeStringFormat.
        /// </summary>
        public HciInvalidOperationException(string format, params object[] args)
            : base(Core.ExceptionHelpers.SafeStringFormat(format, args))
        {
        }
        #endregion
        protected HciInvalidOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
#pragma warning restore 1591
