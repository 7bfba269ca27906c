/*
 * Keeps one shared, static table from ATT error codes to readable messages, pre-filled with the
 * standard codes including Success and CommandCanceled. MapErrorCodeToString reads the table and
 * falls back to a generic hex text for any code not in it. IsKnownErrorCode and
 * GetAllAttErrorCodes report what the table holds, and AddErrorCode adds or replaces entries at
 * runtime. Because the table is static, an entry added once is seen by every later caller,
 * including AttErrorResponseException when it builds its messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Syvonor.ATT.Exceptions.Response;

namespace Syvonor.ATT
{
    /// <summary>Maps ATT error codes to text messages.</summary>
    public static class AttErrorCodeMapper
    {
        /// <summary>
        /// Fallback text for codes missing from the table. The X format writes the enum's numeric
        /// value in hexadecimal rather than its name, so an unnamed value still prints as a number.
        /// </summary>
        private const string UnknownErrorCodeString = "Unknown ATT Error (0x{0:X})";

        // Spec 5.0 Vol 3 Part F 3.4.1.1 Table 3.2 List of ATT Error Codes
        private static readonly Dictionary<AttErrorCode, string> ErrorCodeToMessageMap =
            new Dictionary<AttErrorCode, string>
            {
                {AttErrorCode.Success, "Success"},
                {AttErrorCode.InvalidHandle, "The attribute handle given was not valid on this server"},
                {AttErrorCode.ReadNotPermitted, "The attribute cannot be read"},
                {AttErrorCode.WriteNotPermitted, "The attribute cannot be written"},
                {AttErrorCode.InvalidPdu, "The attribute PDU was invalid"},
                {
                    AttErrorCode.InsufficientAuthentication,
                    "The attribute requires authentication before it can be read or written"
                },
                {
                    AttErrorCode.RequestNotSupported,
                    "Attribute server does not support the request received from the client"
                },
                {AttErrorCode.InvalidOffset, "Offset specified was past the end of the attribute"},
                {
                    AttErrorCode.InsufficientAuthorization,
                    "The attribute requires authorization before it can be read or written"
                },
                {AttErrorCode.PrepareQueueFull, "Too many prepare writes have been queued"},
                {AttErrorCode.AttributeNotFound, "No attribute found within the given attribute handle range"},
                {
                    AttErrorCode.AttributeNotLong, "The attribute cannot be read or written using the Read Blob Request"
                },
                {
                    AttErrorCode.InsufficientEncryptionKeySize,
                    "The Encryption Key Size used for encrypting this link is insufficient"
                },
                {AttErrorCode.InvalidAttributeValueLength, "The attribute value length is invalid for the operation"},
                {AttErrorCode.UnlikelyError, "The attribute request encountered an unlikely error"},
                {AttErrorCode.InsufficientEncryption, "The attribute requires encryption before it can be read or written"},
                {
                    AttErrorCode.UnsupportedGroupType,
                    "The attribute type is not a supported grouping attribute as defined by a higher layer specification."
                },
                {
                    AttErrorCode.InsufficientResources,
                    "Insufficient Resources to complete the request"
                },
                {
                    AttErrorCode.CommandCanceled,
                    "Command was canceled by higher layer"
                }
            };

        /// <summary>Adds the error message for the given ATT error code.</summary>
        public static void AddErrorCode(AttErrorCode errorCode, string message)
        {
            // The indexer adds a new code or overwrites the message of an existing one. The null
            // check runs before the assignment, so a null message leaves the table unchanged.
            ErrorCodeToMessageMap[errorCode] = message ?? throw new ArgumentNullException(nameof(message));
        }

        /// <summary>Indicates whether this instance knows an ATT error code.</summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns>True if it is known, false otherwise.</returns>
        public static bool IsKnownErrorCode(AttErrorCode errorCode)
        {
            // A code counts as known only if it is in the table, so this turns true for a new code
            // once AddErrorCode has stored it.
            return ErrorCodeToMessageMap.ContainsKey(errorCode);
        }

        /// <summary>Maps the ATT error code to a string.</summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns>The message for this error code</returns>
        public static string MapErrorCodeToString(AttErrorCode errorCode)
        {
            // Never returns null: a known code gives its stored message, which AddErrorCode keeps
            // non-null, and any other code gives the formatted fallback.
            return ErrorCodeToMessageMap.TryGetValue(errorCode, out var message)
                ? message
                : string.Format(UnknownErrorCodeString, errorCode);
        }

        /// <summary>Gets all known ATT error codes.</summary>
        public static IEnumerable<Tuple<AttErrorCode, string>> GetAllAttErrorCodes()
        {
            // The iterator is lazy and walks the live dictionary. Calling AddErrorCode with a new
            // code while a caller is still enumerating makes the next step throw
            // InvalidOperationException.
            foreach (var item in ErrorCodeToMessageMap)
            {
                yield return new Tuple<AttErrorCode, string>( item.Key, item.Value );
            }
        }
    }
}
