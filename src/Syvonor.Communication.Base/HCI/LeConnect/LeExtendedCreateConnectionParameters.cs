/*
 * Bundles the filter policy, own address type, peer address and per-PHY settings of one extended
 * create-connection request as immutable values, and renders them for logging.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.LeConnect
{
    /// <summary>
    /// Parameters of LE Extended Create Connection; Phy1M is required, Phy2M optional.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LeExtendedCreateConnectionParameters
    {
        public LeExtendedConnectFilterPolicy InitiatorFilterPolicy { get; }
        public OwnAddressType OwnAddressType { get; }
        public Address PeerAddress { get; }
        public LeExtendedConnectionPhyParameters Phy1M { get; }
        /// <summary>
        /// The constructor stores both PHY objects as given and checks neither for null.
        /// </summary>
        public LeExtendedConnectionPhyParameters Phy2M { get; }

        public LeExtendedCreateConnectionParameters(LeExtendedConnectFilterPolicy initiatorFilterPolicy, OwnAddressType ownAddressType, Address peerAddress,
            LeExtendedConnectionPhyParameters phy1M, LeExtendedConnectionPhyParameters phy2M)
        {
            InitiatorFilterPolicy = initiatorFilterPolicy;
            OwnAddressType = ownAddressType;
            PeerAddress = peerAddress;
            Phy1M = phy1M;
            Phy2M = phy2M;
        }

        public override string ToString()
        {
            // A null PHY interpolates as empty text, so an absent Phy2M shows as "Phy2M: []".
            return $"{nameof(InitiatorFilterPolicy)}: {InitiatorFilterPolicy}, {nameof(OwnAddressType)}: {OwnAddressType}, {nameof(PeerAddress)}: {PeerAddress}, {nameof(Phy1M)}: [{Phy1M}], {nameof(Phy2M)}: [{Phy2M}]";
        }
    }
}
