/*
 * Entry point for incoming ACL data; each call carries the connection handle, a sequence number
 * and the packet boundary flags.
 */
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IL2CapReceiver
    {
        Task DispatchL2CAPDataAsync(ConnectionHandle connectionHandle, long dataPacketSequenceNo, AclPacketBoundaryFlags pbFlags, byte[] data,
            CancellationToken cancellationToken);
    }
}
