using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base
{
    public interface IConnectionKeySizeProvider
    {
        /// <summary>
        /// The encryption key size of the connection, or 0 when it is not encrypted.
        /// </summary>
        int GetKeySizeForConnection(ConnectionHandle connectionHandle);
    }
}
