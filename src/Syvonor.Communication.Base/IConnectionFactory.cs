using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// Creates the connection object for a newly established link.
    /// </summary>
    public interface IConnectionFactory
    {
        IConnection CreateConnection(ConnectionHandle connectionHandle, Address ourAddress, Address peerAddress,
                                     Address ourOtaAddress, Address peerOtaAddress, bool isHighPriority);
    }
}
