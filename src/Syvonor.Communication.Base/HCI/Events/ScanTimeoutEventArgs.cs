using System.Diagnostics.CodeAnalysis;

using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    /// <summary>
    /// Carries only the packet info; the event itself is the whole signal.
    /// </summary>
    public class ScanTimeoutEventArgs : HciEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScanTimeoutEventArgs"/> class.
        /// </summary>
        /// <param name="packetInfo">Info about the incoming packet.</param>
        public ScanTimeoutEventArgs(IncomingPacketInfo packetInfo) : base(packetInfo)
        {
        }
    }
}
