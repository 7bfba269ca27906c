/*
 * Holds one queued credit grant: on top of the connection handle and channel id kept by
 * QueuedPackage, it records the identifier to send the signalling command with and the number of
 * credits to add.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.L2CAP.Signalling
{
    public class QueuedCreditPackage : QueuedPackage
    {
        public byte RemoteIdentifier { get; }
        public ushort DeltaCredits { get; }

        public QueuedCreditPackage(ConnectionHandle connectionHandle, ushort channelId, byte remoteIdentifier, ushort deltaCredits) 
            : base(connectionHandle, channelId)
        {
            RemoteIdentifier = remoteIdentifier;
            DeltaCredits = deltaCredits;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Leaves out the connection handle and channel id.
            return $"QueuedCreditPackage: {nameof(RemoteIdentifier)}: {RemoteIdentifier}, {nameof(DeltaCredits)}: {DeltaCredits}";
        }
    }
}
