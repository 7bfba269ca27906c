using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core.Domain;
using System.Linq;

namespace Syvonor.HCI.Manager
{
    /// <summary>
    /// A delegate type for creating command response from the raw data.
    /// </summary>
    public delegate CommandResponseBase CreateFromDataHandler(byte[] data, int index, IncomingPacketInfo packetInfo);
}
