/*
 * Marks an HCI command that was canceled, adds no members of its own and passes each constructor
 * straight to HciCommandException.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.Communication.Base.HCI
{
    [Serializable]
    public class HciCommandCanceledException : HciCommandException
    {
        #region constructors

        public HciCommandCanceledException()
        {
        }

        public HciCommandCanceledException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Binds to the base format overload with no arguments, so the message goes through
        /// string.Format and the opcode value is recorded.
        /// </summary>
        public HciCommandCanceledException(CommandOpcode opCode, string message)
            : base(opCode, message)
        {
        }

        public HciCommandCanceledException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected HciCommandCanceledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion
    }
}
