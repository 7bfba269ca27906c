using System;
using System.Runtime.Serialization;

namespace Syvonor.Device
{
    /// <summary>
    /// No dongle is attached where one was required.
    /// </summary>
    [Serializable]
    public class DidNotFindNoNoahLINKWirelessException : NoahLinkDetectionException
    {
        public DidNotFindNoNoahLINKWirelessException(string message) : base(message) { }

        protected DidNotFindNoNoahLINKWirelessException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
