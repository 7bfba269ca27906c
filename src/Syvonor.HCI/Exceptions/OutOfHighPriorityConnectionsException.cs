/*
 * An HciException subtype with no state of its own; each constructor just forwards its message,
 * inner exception or serialized data to HciException, so it differs from the base only by type for
 * catch blocks.
 */
using Syvonor.Communication.Base.HCI;
using System;
using System.Runtime.Serialization;

#pragma warning disable 1591
namespace Syvonor.HCI.Exceptions
{
    [Serializable]
    public class OutOfHighPriorityConnectionsException : HciException
    {
        #region Constructors
        public OutOfHighPriorityConnectionsException()
        {
        }
        public OutOfHighPriorityConnectionsException(string message)
            : base(message)
        {
        }
        public OutOfHighPriorityConnectionsException(string message, Exception inner)
            : base(message, inner)
        {
        }
        #endregion
        protected OutOfHighPriorityConnectionsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
#pragma warning restore 1591
