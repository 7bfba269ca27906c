using System;
using System.Runtime.CompilerServices;

namespace Syvonor.Domain
{
    /// <summary>
    /// Utility methods pertaining to addresses.
    /// </summary>
    public static class AddressUtils
    {
        /// <summary>
        /// Determines if a six-byte address is valid.
        /// </summary>
        /// <remarks>
        /// Addresses with all <c>0x00</c> declarations or all <c>0xFF</c>
        /// declarations are reserved and considered invalid.
        /// </remarks>
        /// <param name="address">The six-byte address</param>
        /// <returns>Whether the address is not <c>null</c>, is six bytes long
        /// and is not an all-<c>0x00</c> or an all-<c>0xFF</c> address.
        /// </returns>
        public static bool IsValidAddress(byte[] address)
        {
            // Null addresses are invalid.
            if (address == null)
            {
                return false;
            }

            // Only six-byte addresses are valid.
            if (address.Length != 6)
            {
                return false;
            }

            // Count the number of zeros or 0xFFs
            var zerosCount = 0;
            var ffsCount = 0;

            for (int i = 0; i < address.Length; i++)
            {
                var b = address[i];

                if (b == 0X00)
                {
                    zerosCount++;
                }
                else if (b == 0xFF)
                {
                    ffsCount++;
                }
            }

            // A length of 6 is guaranteed here, so equal counts mean every byte was 0x00 or every
            // byte was 0xFF; a mix such as 00:FF:00:FF:00:FF is still valid.
            if ((zerosCount == address.Length) || (ffsCount == address.Length))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a hex string to an array of bytes.
        /// </summary>
        /// <param name="str">The hex string. Hex groups/words can be
        /// delimited using spaces, dashes, or colons.
        /// </param>
        /// <remarks>
        /// Code will throw an <see cref="FormatException"/> for invalid
        /// characters in <paramref name="str"/> parameter (e.g. "3G:05" instead of "3F:05").
        /// </remarks>
        /// <returns>
        /// The bytes, or <c>null</c> if the number of hex digits is odd.
        /// </returns>
        public static byte[] HexStringToByteArray(string str)
        {
            // Count number of actual hex values
            int hexCnt = 0;
            // The first pass only counts non-delimiter characters, so the output size is known
            // before any character is checked as hex; invalid characters surface later as
            // FormatException.
            for (int i = 0; i < str.Length; i++)
            {
                char ch = str[i];
                switch (ch)
                {
                    case ' ':
                    case '-':
                    case ':':
                        continue;
                    default:
                        hexCnt++;
                        break;
                }
            }
            // If we don't have an even number of hex digits then something
            // has gone wrong.
            if (hexCnt % 2 == 1)
            {
                // An odd digit count means one nibble would have no partner, so nothing is parsed
                // and null is returned rather than throwing.
                return null;
            }

            // Example: "3F:05" has four digits, giving a two-byte array.
            var data = new byte[hexCnt >> 1]; //shifting 1 right is equivalent as diving by 2
            int pos = 0;

            int cnt = 0;
            while (pos < str.Length)
            {
                // Skip delimiters before the first nibble
                while (pos < str.Length && (str[pos] == ' ' || str[pos] == '-' || str[pos] == ':'))
                {
                    pos++;
                }

                // Trailing delimiters leave pos at the end, which ends the loop without writing a
                // byte.
                if (pos >= str.Length)
                {
                    break;
                }

                char firstNibble = str[pos];
                if (!IsValidHexDigit(firstNibble))
                {
                    throw new FormatException($"Not a valid hexadecimal digit: '{firstNibble}'");
                }

                pos++;

                // Skip delimiters before the second nibble
                while (str[pos] == ' ' || str[pos] == '-' || str[pos] == ':')
                {
                    pos++;
                }

                char secondNibble = str[pos];
                if (!IsValidHexDigit(secondNibble))
                {
                    throw new FormatException($"Not a valid hexadecimal digit: '{secondNibble}'");
                }

                int hi = HexValue(firstNibble);
                int lo = HexValue(secondNibble);

                // The first character is the high nibble: '3' and 'F' give (3 << 4) | 15 = 0x3F.
                data[cnt++] = (byte)((hi << 4) | lo);

                pos++;
            }

            return data;
        }

        /// <summary>
        /// Determines if a character is a valid hex digit.
        /// </summary>
        /// <param name="ch">The character to check</param>
        /// <returns>Whether the character is a valid hex digit (i.e. one of
        /// <c>A</c>-<c>F</c>, <c>a</c>-<c>f</c> or <c>0</c>-<c>9</c>).</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsValidHexDigit(char ch)
        {
            return (ch >= '0' && ch <= '9') ||
                   (ch >= 'A' && ch <= 'F') ||
                   (ch >= 'a' && ch <= 'f');
        }

        /// <summary>
        /// Transforms an ASCII hex digit character into its corresponding
        /// hexadecimal integer value. The character must be a valid hex digit
        /// as determined by <see cref="IsValidHexDigit(char)"/>.
        /// </summary>
        /// <param name="ch">The hex character</param>
        /// <returns>The integer value corresponding to the hex character</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int HexValue(char ch)
        {
            // Offsets are the ASCII codes for '0' (48), 'A' minus 10 (55) and 'a' minus 10 (87);
            // for example 'F' is 70 - 55 = 15 and 'f' is 102 - 87 = 15.
            return ch - (ch <= '9' ? 48 : (ch < 'a' ? 55 : 87));
        }
    }
}
