using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.LoadBalancer
{
    /// <summary>
    /// One ACL packet taken from a connection's send queue by the load balancer.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class FetchedDataToSend
    {
        public ConnectionHandle ConnectionHandle { get; }
        public byte[] Data { get; }

        public FetchedDataToSend(ConnectionHandle connectionHandle, byte[] data)
        {
            ConnectionHandle = connectionHandle;
            Data = data;
        }

        public override string ToString()
        {
            return $"ConnectionHandle: {ConnectionHandle}, {Data?.Length ?? 0} bytes";
        }
    }
}
