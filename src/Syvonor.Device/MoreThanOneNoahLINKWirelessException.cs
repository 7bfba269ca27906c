using System;
using System.Runtime.Serialization;

namespace Syvonor.Device
{
    /// <summary>
    /// More than one dongle is attached where exactly one was required.
    /// </summary>
    [Serializable]
    public class MoreThanOneNoahLINKWirelessException : NoahLinkDetectionException
    {
        public MoreThanOneNoahLINKWirelessException(string message) : base(message) { }

        protected MoreThanOneNoahLINKWirelessException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
