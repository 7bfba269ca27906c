/*
 * Base for HCI event arguments: stores the incoming packet info passed to the constructor and
 * gives subclasses PacketInfoString to use in their ToString output.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    [DebuggerDisplay("{PacketInfo}")]
    [ExcludeFromCodeCoverage]
    public abstract class HciEventArgs : EventArgs
    {
        public IncomingPacketInfo PacketInfo { get; }

        public string PacketInfoString
        {
            get
            {
                // A null packet info is allowed and shown as a placeholder instead of causing an
                // exception.
                return (PacketInfo != null) ? PacketInfo.ToString() : "<no packet info>";
            }
        }

        protected HciEventArgs(IncomingPacketInfo packetInfo)
        {
            PacketInfo = packetInfo;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("{0} PacketInfoString: {1}", PacketInfo, PacketInfoString);
        }
    }
}
