/*
 * Translates between the L2CAP LE credit-based connection result codes and ConnectionRejectReason
 * values, and turns a reason into display text. The three static methods are independent switches
 * with no shared state, so they can be called in any order and from any thread. Each switch lists
 * its cases by name instead of casting numbers, so the two enums need not share underlying values.
 * Any value without a case throws ArgumentOutOfRangeException carrying the offending value.
 */
using System;
using Syvonor.Communication.Base.L2CAP.Response;

namespace Syvonor.CPD.Device.COC
{
    public static class ConnectionRejectReasonMapper
    {
        /// <summary>
        /// Maps each result code to the reason of the same name, except Success, which becomes
        /// None; for example InvalidSourceCid maps to InvalidSourceCid.
        /// </summary>
        public static ConnectionRejectReason L2CapResultToConnectionRejectReason(LeCreditBasedConnectionResult result)
        {
            switch (result)
            {
                case LeCreditBasedConnectionResult.Success:
                    // Success means the connection was accepted, so there is no reject reason.
                    return ConnectionRejectReason.None;
                case LeCreditBasedConnectionResult.LePsmNotSupported:
                    return ConnectionRejectReason.LePsmNotSupported;
                case LeCreditBasedConnectionResult.NoResourcesAvailable:
                    return ConnectionRejectReason.NoResourcesAvailable;
                case LeCreditBasedConnectionResult.InsufficientAuthentication:
                    return ConnectionRejectReason.InsufficientAuthentication;
                case LeCreditBasedConnectionResult.InsufficientAuthorization:
                    return ConnectionRejectReason.InsufficientAuthorization;
                case LeCreditBasedConnectionResult.InsufficientEncryptionKeySize:
                    return ConnectionRejectReason.InsufficientEncryptionKeySize;
                case LeCreditBasedConnectionResult.InsufficientEncryption:
                    return ConnectionRejectReason.InsufficientEncryption;
                case LeCreditBasedConnectionResult.InvalidSourceCid:
                    return ConnectionRejectReason.InvalidSourceCid;
                case LeCreditBasedConnectionResult.SourceCidAlreadyAllocated:
                    return ConnectionRejectReason.SourceCidAlreadyAllocated;
                case LeCreditBasedConnectionResult.UnacceptableParameters:
                    return ConnectionRejectReason.UnacceptableParameters;
                case LeCreditBasedConnectionResult.CommandRejected:
                    return ConnectionRejectReason.CommandRejected;
                default:
                    // Any result without a case, such as an undefined integer cast to the enum,
                    // throws instead of falling back to a default reason.
                    throw new ArgumentOutOfRangeException(nameof(result), result, @"Unknown LeCreditBasedConnectionResult value");
            }
        }

        // Convert ConnectionRejectReason to L2CAP result
        public static LeCreditBasedConnectionResult ConnectionRejectReasonToL2CapResult(ConnectionRejectReason reason)
        {
            // Inverse of L2CapResultToConnectionRejectReason for every reason but CommandRejected,
            // so None becomes Success and the other names match.
            switch (reason)
            {
                case ConnectionRejectReason.None:
                    return LeCreditBasedConnectionResult.Success;
                case ConnectionRejectReason.LePsmNotSupported:
                    return LeCreditBasedConnectionResult.LePsmNotSupported;
                case ConnectionRejectReason.NoResourcesAvailable:
                    return LeCreditBasedConnectionResult.NoResourcesAvailable;
                case ConnectionRejectReason.InsufficientAuthentication:
                    return LeCreditBasedConnectionResult.InsufficientAuthentication;
                case ConnectionRejectReason.InsufficientAuthorization:
                    return LeCreditBasedConnectionResult.InsufficientAuthorization;
                case ConnectionRejectReason.InsufficientEncryptionKeySize:
                    return LeCreditBasedConnectionResult.InsufficientEncryptionKeySize;
                case ConnectionRejectReason.InsufficientEncryption:
                    return LeCreditBasedConnectionResult.InsufficientEncryption;
                case ConnectionRejectReason.InvalidSourceCid:
                    return LeCreditBasedConnectionResult.InvalidSourceCid;
                case ConnectionRejectReason.SourceCidAlreadyAllocated:
                    return LeCreditBasedConnectionResult.SourceCidAlreadyAllocated;
                case ConnectionRejectReason.UnacceptableParameters:
                    return LeCreditBasedConnectionResult.UnacceptableParameters;
                case ConnectionRejectReason.CommandRejected:
                    // CommandRejected does not map to the like-named result: it becomes
                    // NoResourcesAvailable, so the round trip from result CommandRejected to
                    // reason and back ends at NoResourcesAvailable.
                    return LeCreditBasedConnectionResult.NoResourcesAvailable;
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, @"Unknown ConnectionRejectReason value");
            }
        }

        /// <summary>
        /// Gives readable text for a reason, mostly its name split into words; it throws for
        /// unlisted values just as the two mapping methods do.
        /// </summary>
        public static string MapConnectionRejectReasonToString(ConnectionRejectReason reason)
        {
            switch (reason)
            {
                case ConnectionRejectReason.None:
                    // None reads as Success, matching the result it maps to.
                    return "Success";
                case ConnectionRejectReason.LePsmNotSupported:
                    // The Le prefix is dropped from this text.
                    return "PSM Not Supported";
                case ConnectionRejectReason.NoResourcesAvailable:
                    return "No Resources Available";
                case ConnectionRejectReason.InsufficientAuthentication:
                    return "Insufficient Authentication";
                case ConnectionRejectReason.InsufficientAuthorization:
                    return "Insufficient Authorization";
                case ConnectionRejectReason.InsufficientEncryptionKeySize:
                    return "Insufficient Encryption Key Size";
                case ConnectionRejectReason.InsufficientEncryption:
                    return "Insufficient Encryption";
                case ConnectionRejectReason.InvalidSourceCid:
                    return "Invalid Source CID";
                case ConnectionRejectReason.SourceCidAlreadyAllocated:
                    return "Source CID Already Allocated";
                case ConnectionRejectReason.UnacceptableParameters:
                    return "Unacceptable Parameters";
                case ConnectionRejectReason.CommandRejected:
                    // Only this text names the request command instead of restating the reason.
                    return "LE Credit Based Connection Request Command Rejected";
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, @"Unknown ConnectionRejectReason value");
            }
        }
    }
}
