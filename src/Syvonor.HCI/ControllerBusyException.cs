/*
 * Exception subclass adding no members of its own; each constructor only forwards its message and
 * inner exception to the base.
 */
using System;

namespace Syvonor.HCI
{
    [Serializable]
    public class ControllerBusyException : Exception
    {
        public ControllerBusyException()
        {
        }
        public ControllerBusyException(string message) : base(message)
        {
        }
        /// <summary>
        /// The inner exception becomes InnerException, keeping the original cause.
        /// </summary>
        public ControllerBusyException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
