using System;
using System.Runtime.CompilerServices;

namespace Syvonor.Core
{
    public static class ValidationHelpers
    {
        /// <summary>
        /// Check that a buffer is exactly the right size and is not null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidateBuffer(byte[] buffer, int expectedLength, string name)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(name);
            }

            // Longer buffers are rejected as well as shorter ones. The message gives both the
            // expected and the actual byte count.
            if (buffer.Length != expectedLength)
            {
                throw new ArgumentException($"{name} must be exactly {expectedLength} bytes (is {buffer.Length})", name);
            }
        }
    }
}
