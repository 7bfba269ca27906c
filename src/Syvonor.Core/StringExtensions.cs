/*
 * Formats bytes as a bracketed, comma-separated list of two-digit uppercase hex values, optionally
 * with a 0x prefix on each. The array overload fills a precomputed char buffer. The other two
 * overloads build the same text with string.Join.
 */
namespace Syvonor.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class StringExtensions
    {
        public static string ToHexString(this byte[] data, bool prefixHex = false)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Each byte takes two digits, every byte after the first adds two separator chars, and
            // the brackets add two more; prefixes add two per byte. Example: three bytes give 12
            // chars, "[01, 02, 03]", or 18 with prefixHex; an empty array gives "[]".
            var len = Math.Max(data.Length * 4 - 2, 0) + 2;

            if (prefixHex)
            {
                len += data.Length * 2;
            }

            var sb = new char[len];
            var strOffs = 1;

            sb[0] = '[';

            if (prefixHex && data.Length != 0)
            {
                sb[strOffs++] = '0';
                sb[strOffs++] = 'x';
            }

            for (int i = 0; i < data.Length; ++i)
            {
                if (i > 0)
                {
                    sb[strOffs++] = ',';
                    sb[strOffs++] = ' ';

                    if (prefixHex)
                    {
                        sb[strOffs++] = '0';
                        sb[strOffs++] = 'x';
                    }
                }

                var d = data[i] >> 4;
                // This is a branch-free digit: below 10 the shifted sign bit masks in -7, so d+48
                // gives '0'..'9', and otherwise d+55 gives 'A'..'F'. Example: 11 becomes 'B'.
                sb[strOffs++] = (char)(d + 55 + ((((d - 10) >> 31) & -7)));

                d = data[i] & 0xF;
                sb[strOffs++] = (char)(d + 55 + ((((d - 10) >> 31) & -7)));
            }

            sb[strOffs] = ']';

            return new string(sb);
        }

        public static string ToHexString(this IEnumerable<byte> data, bool prefixHex = false)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var prefix = prefixHex ? "0x" : "";

            return "[" + string.Join(", ", data.Select(b => prefix + b.ToString("X2"))) + "]";
        }

        public static string ToHexString(this IReadOnlyCollection<byte> data, bool prefixHex = false)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var prefix = prefixHex ? "0x" : "";

            return "[" + string.Join(", ", data.Select(b => prefix + b.ToString("X2"))) + "]";
        }
    }
}
