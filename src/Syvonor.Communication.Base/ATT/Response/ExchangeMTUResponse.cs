/*
 * Holds the server's receive MTU from an Exchange MTU response; the value is fixed at construction
 * and shown by ToString.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.ATT.Response
{
    public class ExchangeMTUResponse : AttResponseBase
    {
        /// <summary>
        /// The receive MTU offered by the server.
        /// </summary>
        public ushort ServerMTU { get; }

        public ExchangeMTUResponse(ushort serverMtu)
        {
            ServerMTU = serverMtu;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"ServerMTU: {ServerMTU}";
    }
}
