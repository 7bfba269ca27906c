/*
 * Reasons a channel connection can be refused, as passed to
 * ICoCConnectionAcceptor.RejectConnection, covering PSM support, resources, security, channel ID
 * and parameter failures.
 */
#nullable enable

namespace Syvonor.CPD.Device.COC
{
    public enum ConnectionRejectReason
    {
        None,

        LePsmNotSupported,

        NoResourcesAvailable,

        InsufficientAuthentication,

        InsufficientAuthorization,

        InsufficientEncryptionKeySize,

        InsufficientEncryption,

        InvalidSourceCid,

        SourceCidAlreadyAllocated,

        UnacceptableParameters,

        CommandRejected,
    }
}
