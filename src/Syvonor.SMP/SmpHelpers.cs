using Syvonor.Communication.Base.SMP;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Syvonor.SMP
{
    /// <summary>
    /// SMP class encapsulating all helper functions
    /// </summary>
    public static class SmpHelpers
    {
        /// <summary>
        /// Passcode validation
        /// </summary>
        /// <param name="passcode">Passcode to validate</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidatePasscode(string passcode)
        {
            // Null and empty are both treated as "no passcode" and pass without error.
            if (string.IsNullOrEmpty(passcode))
            {
                // An empty passcode is accepted
                return;
            }

            // The length check runs before the digit check, so "1234567" reports the length error
            // even though it is all digits.
            if (passcode.Length > 6)
            {
                throw new ArgumentException("Invalid passcode. Max 6 digits allowed");
            }

            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9, so full-width
            // digits pass this check.
            if (!passcode.All(char.IsDigit))
            {
                throw new ArgumentException("Invalid passcode. Only digits allowed");
            }
        }

        /// <summary>
        /// Validate key size accorind with SMP specification
        /// </summary>
        /// <param name="minKeySize">Minimum key size. According SMP specification it must be between 7 and 16 bytes</param>
        /// <param name="maxKeySize">Max key size. According SMP specification it must be between 7 and 16 bytes</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidateKeySize(int minKeySize, int maxKeySize)
        {
            // Both bounds are inclusive: 7 and 16 are accepted, 6 and 17 throw.
            if (minKeySize < 7 || minKeySize > 16)
            {
                throw new ArgumentOutOfRangeException(nameof(minKeySize), "Must be between 7 and 16");
            }

            if (maxKeySize < 7 || maxKeySize > 16)
            {
                throw new ArgumentOutOfRangeException(nameof(maxKeySize), "Must be between 7 and 16");
            }

            // Equal sizes are allowed; this runs only after both values are known to be in range,
            // so it reports ordering alone.
            if (maxKeySize < minKeySize)
            {
                throw new ArgumentException("MinKeySize must be less or equal to MaxKeySize");
            }
        }

        /// <summary>
        /// Compute number of mandatory HCI encryption change events by respecting the <paramref name="pairingType"/> and 
        /// <paramref name="responderKeyFormats"/>
        /// </summary>
        /// <param name="responderKeyFormats">Responder bit representation of requested keys</param>
        /// <param name="pairingType">Type of pairing to compute</param>
        /// <returns>Number of expected HCI encryption changed events</returns>
        public static int ComputeNumberOfKeyPhaseEventsExpected(
            LeKeyDistributionFormats responderKeyFormats,
            PairingType pairingType)
        {
            // A responder with no key formats set yields 0 expected events.
            int numberOfKeyPhaseEventsExpected = 0;
            // Encryption starts after enc key is given - events are given for all key formats
            if (responderKeyFormats.HasFlag(LeKeyDistributionFormats.EncryptionKey) && pairingType != PairingType.SecureConnections)
            {
                // Secure Connections pairing contributes nothing for the encryption key even when it
                // is requested: both sides derive the LTK, so none is distributed.
                numberOfKeyPhaseEventsExpected += 2;
            }
            // Do for all
            if (responderKeyFormats.HasFlag(LeKeyDistributionFormats.IdentityKey))
            {
                // Identity key adds 2 regardless of pairing type. Example: encryption, identity
                // and signing keys with legacy pairing give 2 + 2 + 1 = 5.
                numberOfKeyPhaseEventsExpected += 2;
            }
            // Do last if present
            if (responderKeyFormats.HasFlag(LeKeyDistributionFormats.SigningKey))
            {
                ++numberOfKeyPhaseEventsExpected;
            }

            return numberOfKeyPhaseEventsExpected;
        }
    }
}
