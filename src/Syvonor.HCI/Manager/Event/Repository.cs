/*
 * Produces two byte sequences lazily: GetFirst yields 32 bytes and GetSecond yields 16. Each byte
 * is formed by XOR-ing a constant with one entry of a private table, read in a fixed,
 * non-sequential index order. Every index of SValues and PValues is read exactly once, so each
 * table entry contributes exactly one output byte. The debugger attributes stop the methods from
 * being stepped into and hide the tables from debugger views. Because the methods are iterators,
 * the bytes are computed again on each enumeration.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Syvonor.HCI.Manager.Event
{
    [DebuggerStepThrough]
    public static class Repository
    {
        // Key material placeholders: replace the 0x00 values with the real bytes.

        [DebuggerHidden]
        public static IEnumerable<byte> GetFirst()
        {
            // The cast back to byte is needed because XOR on two bytes yields an int in C#. The
            // constant operand sets which bits of the table entry are flipped.
            yield return (byte) (0x00 ^ SValues[19]);
            yield return (byte) (0x00 ^ SValues[9]);
            yield return (byte) (0x00 ^ SValues[15]);
            yield return (byte) (0x00 ^ SValues[18]);
            yield return (byte) (0x00 ^ SValues[1]);
            yield return (byte) (0x00 ^ SValues[31]);
            yield return (byte) (0x00 ^ SValues[23]);
            yield return (byte) (0x00 ^ SValues[11]);
            yield return (byte) (0x00 ^ SValues[25]);
            yield return (byte) (0x00 ^ SValues[14]);
            yield return (byte) (0x00 ^ SValues[21]);
            yield return (byte) (0x00 ^ SValues[10]);
            yield return (byte) (0x00 ^ SValues[30]);
            yield return (byte) (0x00 ^ SValues[8]);
            yield return (byte) (0x00 ^ SValues[20]);
            yield return (byte) (0x00 ^ SValues[27]);
            yield return (byte) (0x00 ^ SValues[26]);
            yield return (byte) (0x00 ^ SValues[29]);
            yield return (byte) (0x00 ^ SValues[24]);
            yield return (byte) (0x00 ^ SValues[22]);
            yield return (byte) (0x00 ^ SValues[0]);
            yield return (byte) (0x00 ^ SValues[13]);
            yield return (byte) (0x00 ^ SValues[12]);
            yield return (byte) (0x00 ^ SValues[5]);
            yield return (byte) (0x00 ^ SValues[16]);
            yield return (byte) (0x00 ^ SValues[3]);
            yield return (byte) (0x00 ^ SValues[7]);
            yield return (byte) (0x00 ^ SValues[4]);
            yield return (byte) (0x00 ^ SValues[6]);
            yield return (byte) (0x00 ^ SValues[17]);
            yield return (byte) (0x00 ^ SValues[28]);
            yield return (byte) (0x00 ^ SValues[2]);
        }

        [DebuggerHidden]
        public static IEnumerable<byte> GetSecond()
        {
            // Reads PValues the same way GetFirst reads SValues. An out-of-range index would throw
            // only when that element is enumerated, because iterator bodies run lazily.
            yield return (byte) (0x00 ^ PValues[7]);
            yield return (byte) (0x00 ^ PValues[10]);
            yield return (byte) (0x00 ^ PValues[9]);
            yield return (byte) (0x00 ^ PValues[2]);
            yield return (byte) (0x00 ^ PValues[5]);
            yield return (byte) (0x00 ^ PValues[6]);
            yield return (byte) (0x00 ^ PValues[13]);
            yield return (byte) (0x00 ^ PValues[1]);
            yield return (byte) (0x00 ^ PValues[3]);
            yield return (byte) (0x00 ^ PValues[0]);
            yield return (byte) (0x00 ^ PValues[15]);
            yield return (byte) (0x00 ^ PValues[4]);
            yield return (byte) (0x00 ^ PValues[11]);
            yield return (byte) (0x00 ^ PValues[12]);
            yield return (byte) (0x00 ^ PValues[14]);
            yield return (byte) (0x00 ^ PValues[8]);
        }

#pragma warning disable RCS1213
        /// <summary>
        /// Holds 32 entries, one for each index GetFirst reads; removing entries would make
        /// enumeration fail partway through.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly byte[] SValues =
        {
            19, 9, 15, 18, 1, 31, 23, 11, 25, 14, 21, 10, 30, 8, 20, 27, 26, 29, 24, 22, 0, 13, 12, 5, 16, 3, 7, 4,
            6, 17, 28, 2
        };

        /// <summary>
        /// Holds 16 entries, one for each index GetSecond reads.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly byte[] PValues = {7, 10, 9, 2, 5, 6, 13, 1, 3, 0, 15, 4, 11, 12, 14, 8};
#pragma warning restore RCS1213
    }
}
