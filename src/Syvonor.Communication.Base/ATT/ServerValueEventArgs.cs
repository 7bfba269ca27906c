using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// The value of an indication handed to the layer's default indication handler; the
    /// confirmation goes through the event it was made from.
    /// </summary>
    public class ServerValueEventArgs : EventArgs
    {
        private readonly ServerInitiatedEventArgs _args;

        public ConnectionHandle ConnectionHandle => _args.ConnectionHandle;
        public AttributeHandle AttributeHandle => _args.AttributeHandle;
        public byte[] Value => _args.Value;

        public ServerValueEventArgs(ServerInitiatedEventArgs args)
        {
            _args = args ?? throw new ArgumentNullException(nameof(args));
        }

        public Task SignalIndicationAckAsync(CancellationToken cancellationToken) => _args.SignalIndicationAckAsync(cancellationToken);

        [ExcludeFromCodeCoverage]
        public override string ToString() => _args.ToString();
    }
}
