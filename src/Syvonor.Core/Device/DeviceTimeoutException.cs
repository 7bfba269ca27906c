/*
 * DeviceException for device timeouts. It provides the standard exception constructors, including
 * the protected one needed to deserialize a Serializable exception.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.Core.Device
{
    [Serializable]
    public class DeviceTimeoutException : DeviceException
    {
        public DeviceTimeoutException() { }
        public DeviceTimeoutException(string message) : base(message) { }
        public DeviceTimeoutException(string message, Exception inner) : base(message, inner) { }
        protected DeviceTimeoutException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    }
}
