/*
 * Abstract HCI event arguments that add a read-write Handled flag, false until set, alongside the
 * packet info held by the base.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Core.Domain;

namespace Syvonor.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public abstract class HandledBaseEventArgs : HciEventArgs
    {
        public bool Handled { get; set; }

        protected HandledBaseEventArgs(IncomingPacketInfo packetInfo) : base(packetInfo)
        {
        }
    }
}
