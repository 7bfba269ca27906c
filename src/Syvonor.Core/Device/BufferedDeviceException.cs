/*
 * DeviceException thrown by BufferedDevice when its chunking assumptions fail, for example when a
 * base read returns a number of bytes other than the chunk size.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.Core.Device
{
    [Serializable]
    public class BufferedDeviceException : DeviceException
    {
        public BufferedDeviceException()
        {
        }

        public BufferedDeviceException(string message)
            : base(message)
        {
        }

        public BufferedDeviceException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Builds the message through ExceptionHelpers.SafeStringFormat. A call with a format
        /// string and further non-Exception arguments, as BufferedDevice makes, binds to this
        /// constructor.
        /// </summary>
        public BufferedDeviceException(string format, params object[] args)
            : base(ExceptionHelpers.SafeStringFormat(format, args))
        {
        }

        protected BufferedDeviceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
