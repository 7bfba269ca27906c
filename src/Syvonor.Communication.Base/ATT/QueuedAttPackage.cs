using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// An ATT packet held until its connection's input is activated.
    /// </summary>
    public class QueuedAttPackage
    {
        public ConnectionHandle ConnectionHandle { get; }
        /// <summary>
        /// The array is stored as given.
        /// </summary>
        public byte[] Data { get; }

        public QueuedAttPackage(ConnectionHandle connectionHandle, byte[] data)
        {
            ConnectionHandle = connectionHandle;
            Data = data;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"QueuedAttPackage: {nameof(ConnectionHandle)}: {ConnectionHandle}, Length: {Data?.Length}";
        }
    }
}
