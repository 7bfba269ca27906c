using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    /// <summary>
    /// The Data Buffer Overflow event: the host sent more packets than the controller had buffers
    /// for.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DataBufferOverflowEventArgs : HciEventArgs
    {
        public LinkType LinkType { get; }

        public DataBufferOverflowEventArgs(LinkType linkType, IncomingPacketInfo packetInfo) : base(packetInfo)
        {
            LinkType = linkType;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("{0} LinkType: {1}", PacketInfoString, LinkType);
        }
    }
}
