/*
 * Abstract base for device errors, so callers can catch BufferedDeviceException,
 * DeviceTimeoutException and similar errors through one type. Only subclasses can construct it,
 * because every constructor is protected.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.Core.Device
{
    [Serializable]
    public abstract class DeviceException : Exception
    {
        protected DeviceException()
        {
        }

        protected DeviceException(string message)
            : base(message)
        {
        }

        protected DeviceException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected DeviceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
