using System;
using System.Runtime.Serialization;
using System.Security;
using ExceptionHelpers = Syvonor.Core.ExceptionHelpers;

#pragma warning disable 1591
namespace Syvonor.HCI.Exceptions
{
    /// <summary>
    /// Derives from HciInvalidOperationException and so not from HciException; catch blocks for
    /// either base type behave accordingly. Constructors are not inherited, so the base's
    /// format-and-args constructor is not available here. Messages must be formatted before they
    /// are passed in. No state is added, so the serialization constructor only forwards to the
    /// base.
    /// </summary>
    [Serializable]
    public class HciUnknownHandleException : HciInvalidOperationException
    {
        #region Constructors
        /// <summary>Initializes a new instance of the <see cref="HciUnknownHandleException"/> class.</summary>
        public HciUnknownHandleException()
        {
        }
        /// <summary>Initializes a new instance of the <see cref="HciUnknownHandleException"/> class with a specified error message.</summary>
        /// <param name="message">The message that describes the error.</param>
        public HciUnknownHandleException(string message)
            : base(message)
        {
        }
        /// <summary>Initializes a new instance of the <see cref="HciUnknownHandleException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference (Nothing in Visual Basic) if no inner exception is specified.</param>
        public HciUnknownHandleException(string message, Exception inner)
            : base(message, inner)
        {
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="HciUnknownHandleException" /> class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected HciUnknownHandleException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
#pragma warning restore 1591
