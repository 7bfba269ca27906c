/*
 * An HciException subtype with no state of its own: every constructor only forwards its message,
 * inner exception or serialized data to HciException, so it differs from the base only by type in
 * catch blocks.
 */
using Syvonor.Communication.Base.HCI;
using System;
using System.Runtime.Serialization;

#pragma warning disable 1591
namespace Syvonor.HCI.Exceptions
{
    [Serializable]
    public class HciDisconnectedException : HciException
    {
        #region Constructors
        public HciDisconnectedException()
        {
        }
        public HciDisconnectedException(string message)
            : base(message)
        {
        }
        public HciDisconnectedException(string message, Exception inner)
            : base(message, inner)
        {
        }
        #endregion
        /// <summary>
        /// Reads nothing extra, since the type declares no fields of its own.
        /// </summary>
        protected HciDisconnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
#pragma warning restore 1591
