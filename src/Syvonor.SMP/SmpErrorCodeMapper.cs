using Syvonor.Communication.Base.SMP;
using System;
using System.Collections.Generic;

namespace Syvonor.SMP
{
    /// <summary>
    /// Helper class to map SmpErrorCode to an english string
    /// </summary>
    public static class SmpErrorCodeMapper
    {
        /// <summary>
        /// String format for unknown error codes
        /// </summary>
        /// <remarks>
        /// It is applied to unknown error codes. It has one parameter,
        /// which is the error code. This respect the composite formatting rules.
        /// </remarks>
        public static string UnknownErrorFormatString = "Unknown SMP Error: {0}";

        /// <summary>
        /// Known error codes and their English messages
        /// </summary>
        private static readonly Dictionary<SmpErrorCode, string> ErrorCodeToMessageMap = new Dictionary<SmpErrorCode, string>
        {
            { SmpErrorCode.Success, "Success" },

            { SmpErrorCode.PasskeyEntryFailed, "The user input of passkey failed, for example, the user canceled the operation" },

            { SmpErrorCode.OobNotAvailable, "The OOB data is not available" },

            { SmpErrorCode.AuthenticationRequirements, "The pairing procedure cannot be performed as authentication requirements cannot be met due to IO capabilities of one or both devices" },

            { SmpErrorCode.ConfirmValueFailed, "The confirm value does not match the calculated compare value" },

            { SmpErrorCode.PairingNotSupported, "Pairing is not supported by the device" },

            { SmpErrorCode.EncryptionKeySize, "The resultant encryption key size is insufficient for the security requirements of this device" },

            { SmpErrorCode.CommandNotSupported, "The SMP command received is not supported on this device" },

            { SmpErrorCode.UnspecifiedReason, "Pairing failed due to an unspecified reason" },

            { SmpErrorCode.RepeatedAttempts, "Pairing or authentication procedure is disallowed because too little time has elapsed since last pairing request or security request" },

            { SmpErrorCode.InvalidParameters, "The Invalid Parameters error code indicates that the command length is invalid or that a parameter is outside of the specified range" },

            { SmpErrorCode.DhKeyCheckFailed, "Indicates to the remote device that the DHKey Check value received doesn’t match the one calculated by the local device" },

            { SmpErrorCode.NumericComparisonFailed, "Indicates that the confirm values in the numeric comparison protocol do not match" },

            { SmpErrorCode.PairingInProgress, "Indicates that the pairing over the LE transport failed due to a Pairing Request sent over the BR/EDR transport in process" },

            { SmpErrorCode.CrossTransportKeyDerivationGenerationNotAllowed, "Indicates that the BR/EDR Link Key generated on the BR/EDR transport cannot be used to derive and distribute keys for the LE transport" }
        };

        /// <summary>
        /// Add error code to the internal map
        /// </summary>
        /// <param name="errorCode">Low level SMP error code</param>
        /// <param name="message">Error message in English</param>
        public static void AddErrorCode(SmpErrorCode errorCode, String message)
        {
            // A null message is rejected, so every stored value is non-null and
            // MapErrorCodeToString never returns null for a known code. An existing entry is
            // overwritten rather than duplicated.
            ErrorCodeToMessageMap[errorCode] = message ?? throw new ArgumentNullException(nameof(message));
        }

        /// <summary>
        /// Remove error code to the internal map
        /// </summary>
        /// <param name="errorCode">Low level SMP error code</param>
        public static void RemoveErrorCode(SmpErrorCode errorCode)
        {
            // Removing a code that is absent is a no-op; afterwards the code is reported through
            // UnknownErrorFormatString.
            ErrorCodeToMessageMap.Remove(errorCode);
        }

        /// <summary>
        /// Check if an error code is known
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <returns>True is the error was found, false otherwise</returns>
        public static bool IsKnownErrorCode(SmpErrorCode errorCode)
        {
            // Reflects runtime changes made through AddErrorCode and RemoveErrorCode, not only the
            // built-in entries.
            return ErrorCodeToMessageMap.ContainsKey(errorCode);
        }

        /// <summary>
        /// Map SmpErrorCode to its English message
        /// </summary>
        /// <param name="errorCode">SmpErrorCode to map</param>
        /// <returns><see cref="string">English message</see></returns>
        public static string MapErrorCodeToString(SmpErrorCode errorCode)
        {
            // Try to get the correct string message
            if (!ErrorCodeToMessageMap.TryGetValue(errorCode, out var message))
            {
                // SMP error code not found
                return string.Format(UnknownErrorFormatString, errorCode);
            }

            // OK, found
            return message;
        }

        /// <summary>
        /// Returns all know SMP error code-message tuples
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<Tuple<SmpErrorCode, string>> GetAllSmpErrorCodes()
        {
            // The map is a shared static Dictionary with no locking, so AddErrorCode or
            // RemoveErrorCode during this enumeration makes the next step throw
            // InvalidOperationException.
            foreach (var item in ErrorCodeToMessageMap)
            {
                // Each pair is copied into a new Tuple, so callers cannot alter the map through
                // the returned items.
                yield return new Tuple<SmpErrorCode, string>(item.Key, item.Value);
            }
        }
    }
}
