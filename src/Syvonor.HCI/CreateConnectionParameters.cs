/*
 * Extends the extended create-connection parameters with the local address, create-connection
 * flags and an optional preparation callback, and exposes flag tests for high priority and event
 * throttling plus a whitelist test on the filter policy.
 * ConnectionStrictScheduling.ValidateConnectionParameters reads its Phy1M and Phy2M intervals.
 */
using System;
using System.Text;
using Syvonor.Core;
using Syvonor.Domain;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LeConnect;

namespace Syvonor.HCI
{
    public class CreateConnectionParameters : LeExtendedCreateConnectionParameters
    {

        /// <summary>
        /// Public mutable field kept only here; the base constructor receives the own address type
        /// and peer address but not this address.
        /// </summary>
        public Address OwnAddress;

        public CreateConnectionFlags CreateConnectionFlags
        {
            get;
        }

        public ConnectionPrepare ConnectionPrepare { get; }

        /// <summary>
        /// True when the HighPriorityConnection flag is set, the same test DumpParameters uses for
        /// its connection type line.
        /// </summary>
        public bool IsHighPriority => CreateConnectionFlags.HasFlag(CreateConnectionFlags.HighPriorityConnection);

        /// <summary>
        /// Whitelist use comes from the initiator filter policy, not from a flag.
        /// </summary>
        public bool UseWhiteList => InitiatorFilterPolicy == LeExtendedConnectFilterPolicy.Whitelist;
        public bool ThrottleEvents => CreateConnectionFlags.HasFlag(CreateConnectionFlags.ThrottleEvents);

        public CreateConnectionParameters(LeExtendedConnectFilterPolicy initiatorFilterPolicy, OwnAddressType ownAddressType, Address ownAddress, Address peerAddress,
            LeExtendedConnectionPhyParameters phy1M, LeExtendedConnectionPhyParameters phy2M, CreateConnectionFlags createConnectionFlags, ConnectionPrepare connectionPrepare)
            : base(initiatorFilterPolicy, ownAddressType, peerAddress, phy1M, phy2M)
        {
            CreateConnectionFlags = createConnectionFlags;
            ConnectionPrepare = connectionPrepare;
            OwnAddress = ownAddress;
        }

        public string DumpParameters()
        {
            StringBuilder output = new StringBuilder();

            // The first line formats the object itself; ConnectionPrepare is reported only as
            // present or absent.
            output.AppendFormatLine("LeExtendedCreateConnectionParameters : {0}", this);
            output.AppendFormatLine("filterPolicy        : {0}", InitiatorFilterPolicy);
            output.AppendFormatLine("peerAddress         : {0}", PeerAddress);
            output.AppendFormatLine("ownAddress          : {0}", OwnAddress);
            output.AppendFormatLine("ownAddressType      : {0}", OwnAddressType);
            output.AppendFormatLine("Connection Type     : {0}", (CreateConnectionFlags.HasFlag(CreateConnectionFlags.HighPriorityConnection) ? "High-Priority" : "Low-Priority"));
            output.AppendFormatLine("Flags               : {0}", CreateConnectionFlags);
            output.AppendFormatLine("ConnectionPrepare   : {0}", ConnectionPrepare == null ? "<none>" : "delegate defined");

            return (output.ToString());
        }
    }
}
