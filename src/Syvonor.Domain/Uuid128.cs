/*
 * Holds a 128-bit UUID given either as text or as 16 bytes. Both constructors produce a new
 * 16-byte array, most significant byte first, which the base Uuid keeps for equality, hashing and
 * the over-the-air form. ToString and ToByteArray give back that same order, so their output can
 * be fed to these constructors again.
 */
using System;
using System.Globalization;

namespace Syvonor.Domain
{
    /// <summary>
    /// A 128-bit UUID such as "6333651E-C481-4A3E-9169-7C902AAD37BB".
    /// </summary>
    public class Uuid128 : Uuid
    {
        /// <summary>
        /// Parses 32 hex digits, hyphens allowed anywhere.
        /// </summary>
        public Uuid128(string uuid)
            : base(Parse(uuid))
        {
        }

        /// <summary>
        /// Takes 16 bytes, most significant first (the text order).
        /// </summary>
        public Uuid128(byte[] bytes)
            : base(Copy(bytes))
        {
        }

        /// <summary>
        /// The 16 bytes, most significant first.
        /// </summary>
        public override byte[] ToByteArray()
        {
            // Returns a copy, so changing the returned array leaves this UUID's value and hash
            // unchanged.
            return CopyFullValue();
        }

        public override string ToString()
        {
            return FullValueToString();
        }

        private static byte[] Copy(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            if (bytes.Length != 16)
            {
                throw new ArgumentException($"A 128-bit UUID has 16 bytes, not {bytes.Length}", nameof(bytes));
            }

            // Cloned so that later changes to the caller's array do not alter this UUID.
            return (byte[])bytes.Clone();
        }

        private static byte[] Parse(string uuid)
        {
            if (uuid == null)
            {
                throw new ArgumentNullException(nameof(uuid));
            }

            // Hyphens are removed wherever they appear, and only the digit count is checked, so
            // misplaced hyphens still parse.
            var hex = uuid.Replace("-", string.Empty);
            if (hex.Length != 32)
            {
                throw new FormatException($"A 128-bit UUID has 32 hex digits: '{uuid}'");
            }

            var bytes = new byte[16];
            for (var i = 0; i < 16; i++)
            {
                // Each pair of hex digits becomes one byte, first pair first: "6333651E-..." gives
                // bytes[0] = 0x63. A pair that is not hex makes byte.Parse throw FormatException.
                bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }

            return bytes;
        }
    }
}
