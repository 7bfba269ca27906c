using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// What a controller needs to know about its connection.
    /// </summary>
    public interface IConnectionInfo
    {
        ConnectionHandle ConnectionHandle { get; }
        Address PeerAddress { get; }
        Address OurOtaAddress { get; }
        Address PeerOtaAddress { get; }
        ConnectionState State { get; }
    }
}
