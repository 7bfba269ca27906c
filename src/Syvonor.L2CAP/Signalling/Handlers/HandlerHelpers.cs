/*
 * Hands out request identifiers under a lock the caller supplies, cycling from 1 through 255.
 */
using System.Runtime.CompilerServices;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public static class HandlerHelpers
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte GetNextIdentifier(object identifierLock, ref byte identifier)
        {
            lock (identifierLock)
            {
                identifier++;
                // Skips zero on wrap: after 255 the increment gives 0, which becomes 1.
                if (identifier == 0)
                {
                    identifier = 1;
                }

                return identifier;
            }
        }
    }
}
