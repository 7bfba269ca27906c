using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.NoahLink
{
    /// <summary>
    /// No response received from device.
    /// </summary>
    /// <para>
    /// Device did not respond (in the form of data) from command in expected time.
    /// (Does not mean a device timeout exception)</para>
    [Serializable]
    public class AirLinkTimeoutException : AirLinkException
    {
        /// <summary>
        /// Derives from AirLinkException, so a handler for AirLinkException also catches this. The
        /// protocol throws it for empty reads and unrecognized reboot status.
        /// </summary>
        public AirLinkTimeoutException()
        {
        }

        public AirLinkTimeoutException(string message)
            : base(message)
        {
        }

        public AirLinkTimeoutException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Formats message and args through SafeStringFormat.
        /// </summary>
        public AirLinkTimeoutException(string format, params object[] args)
            : base(format.SafeStringFormat(args))
        {
        }
#region ISerializable
        // Constructor should be protected for unsealed classes, private for sealed classes.
        // (The Serializer invokes this constructor through reflection, so it can be private)
        protected AirLinkTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
#endregion
    }
}
