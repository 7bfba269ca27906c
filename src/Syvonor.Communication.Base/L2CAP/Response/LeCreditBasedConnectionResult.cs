/*
 * Result codes for LE credit-based connections, used by RejectConnection; Success is 0, failures
 * run from 0x0002 to 0x000B with gaps, and CommandRejected is 0x00ff.
 */
namespace Syvonor.Communication.Base.L2CAP.Response
{
    public enum LeCreditBasedConnectionResult : ushort
    {
        Success = 0x0000,
        LePsmNotSupported  = 0x0002,
        NoResourcesAvailable = 0x0004,
        InsufficientAuthentication = 0x0005,
        InsufficientAuthorization = 0x0006,
        InsufficientEncryptionKeySize = 0x0007,
        InsufficientEncryption = 0x0008,
        InvalidSourceCid = 0x0009,
        SourceCidAlreadyAllocated = 0x000A,
        UnacceptableParameters = 0x000B,
        CommandRejected = 0x00ff
  };
}
