/*
 * Carries an incoming dynamic-channel create request to a handler and records the handler's
 * answer. The constructor seeds a local channel description that mirrors the requester's CID and
 * sizes with zero credits, and it presets the response to NoResourcesAvailable. AcceptConnection
 * overrides chosen local values, sets Success and passes the local data to the acceptor.
 * RejectConnection records a non-success reason and passes it on to the acceptor. If the handler
 * calls neither method, the preset response remains and IsHandledByClient stays false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base.L2CAP.Response;

namespace Syvonor.Communication.Base.L2CAP
{
    public class DynamicChannelCreateRequestEventArgs : EventArgs
    {
        /// <summary>
        /// May be null. In that case accept and reject only record the outcome, and
        /// AcceptConnection returns null.
        /// </summary>
        private readonly IDynamicChannelCreateRequestAcceptor _acceptor;

        public LeCreditBasedConnectionResult Response { get; private set; }

        public byte Identifier { get; }

        public ushort Psm { get; }

        public DynamicChannelData DestinationChannelData { get; }

        public MutableDynamicChannelData LocalChannelData { get; }

        /// <summary>
        /// Derived from Response only, so after a rejection this is false because Response then
        /// holds the reject reason.
        /// </summary>
        public bool IsConnectionAccepted
        {
            get { return Response == LeCreditBasedConnectionResult.Success; }
        }

        public bool IsConnectionRejected { get; private set; }

        public bool IsHandledByClient { get; private set; }

        public DynamicChannelCreateRequestEventArgs(IDynamicChannelCreateRequestAcceptor acceptor, byte identifier, ushort psm, DynamicChannelData destinationChannelData)
        {
            _acceptor = acceptor;
            Identifier = identifier;
            Psm = psm;
            DestinationChannelData = destinationChannelData ?? throw new ArgumentNullException(nameof(destinationChannelData));
            
            var pduSize = destinationChannelData.PduSize;
            var sduSize = destinationChannelData.SduSize;
            
            // The local side starts as a copy of the destination's CID, SDU size and PDU size with
            // 0 credits. AcceptConnection can then change any of these values individually.
            LocalChannelData = new MutableDynamicChannelData(DestinationChannelData.Cid, sduSize, pduSize, 0);
            Response            = LeCreditBasedConnectionResult.NoResourcesAvailable;
        }

        /// <summary>
        /// A null argument keeps the mirrored value. For example, AcceptConnection(null, 100, null,
        /// 10) keeps the requester's CID and SDU size, sets MpsSize to 100 and credits to 10.
        /// Response becomes Success before the acceptor is called, and the acceptor's channel, or
        /// null, is returned.
        /// </summary>
        public IConnectionOrientedChannel AcceptConnection(ushort? cid, ushort? pduSize, ushort? sduSize, ushort? credits)
        {
            IsHandledByClient = true;

            if (cid.HasValue)
            {
                LocalChannelData.Cid = cid.Value;
            }

            if (pduSize.HasValue)
            {
                LocalChannelData.MpsSize = pduSize.Value;
            }

            if (sduSize.HasValue)
            {
                LocalChannelData.SduSize = sduSize.Value;
            }

            if (credits.HasValue)
            {
                LocalChannelData.Credits = credits.Value;
            }
            
            Response = LeCreditBasedConnectionResult.Success;
            
            return _acceptor?.AcceptConnection(LocalChannelData);
        }

        public void RejectConnection(LeCreditBasedConnectionResult result)
        {
            // Success would make IsConnectionAccepted true, so it is refused here before any state
            // changes.
            if (result == LeCreditBasedConnectionResult.Success)
            {
                throw new ArgumentException("Cannot specify Success as reject reason");
            }
            
            IsHandledByClient = true;
            Response          = result;
            IsConnectionRejected = true;

            _acceptor?.RejectConnection(result);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"{nameof(Response)}: {this.Response}, " + 
                   $"{nameof(Identifier)}: {Identifier}, " +
                   $"{nameof(Psm)}: {Psm}, " +
                   $"Destination: [{DestinationChannelData}], " +
                   $"Local: [{LocalChannelData}] " +
                   $"{nameof(IsConnectionAccepted)}: {IsConnectionAccepted}";
        }
    }
}
