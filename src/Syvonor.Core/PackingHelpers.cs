/*
 * Concatenates byte arrays into new arrays. The overloads take two arrays, a leading byte plus an
 * array, three arrays, or a list of arrays. The two- and three-array forms treat null inputs as
 * absent and fall back to the smaller overload. They throw only when every input is null.
 */
namespace Syvonor.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public static class PackingHelpers
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte[] Combine(byte[] first, byte[] second)
            {
                // When one side is null, the other array itself is returned, not a copy, so the
                // caller shares that instance.
                if (first == null)
                {
                    if (second == null)
            {
                        throw new ArgumentNullException(nameof(first), "first and second cannot both be null");
                    }
                    return second;
                }
    
                if (second == null)
                {
                    return first;
    }
    
                // Example: {1,2} and {3} produce a new three-byte array {1,2,3}.
                var combined = new byte[first.Length + second.Length];
                Array.Copy(first, 0, combined, 0, first.Length);
                Array.Copy(second, 0, combined, first.Length, second.Length);
                return combined;
            }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte[] Combine(byte first, byte[] second)
                {
        // A null tail counts as empty, so Combine(5, null) yields the one-byte array {5}.
        if (second == null)
        {
            second = Array.Empty<byte>();
        }

        var combined = new byte[1 + second.Length];

        combined[0] = first;

        Array.Copy(second, 0, combined, 1, second.Length);

        return combined;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] Combine(byte[] first, byte[] second, byte[] third)
        {
            // A null among the three is dropped by delegating to the two-array Combine, which may
            // hand back one of the inputs directly.
            if (first == null)
            {
                if (second == null && third == null)
        {
                    throw new ArgumentNullException(nameof(first), "first, second and third cannot all be null");
                }        

                return Combine(second, third);
            }

            if (second == null)
            {
                return Combine(first, third);
            }

            if(third == null)
            {
                return Combine(first, second);
            }

            var combined = new byte[first.Length + second.Length + third.Length];
            Array.Copy(first, 0, combined, 0, first.Length);
            Array.Copy(second, 0, combined, first.Length, second.Length);
            Array.Copy(third, 0, combined, first.Length + second.Length, third.Length);
            return combined;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] Combine(IList<byte[]> buffers)
        {
            // This overload has no null checks: a null list or a null element throws when Sum or
            // BlockCopy reaches it.
            var result = new byte[buffers.Sum(b => b.Length)];
            var copyOffs = 0;
            foreach (var buffer in buffers)
            {
                Buffer.BlockCopy(buffer, 0, result, copyOffs, buffer.Length);
                // The offset advances by each buffer's length, so the buffers land back to back in
                // list order.
                copyOffs += buffer.Length;
            }

            return result;
        }
}
