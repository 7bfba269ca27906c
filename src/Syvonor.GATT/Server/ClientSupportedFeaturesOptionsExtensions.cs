/*
 * Bit helpers for client supported features values.
 */
using System;

namespace Syvonor.GATT.Server
{
    public static class ClientSupportedFeaturesOptionsExtensions
    {
        /// <summary>
        /// True when some bit set in a is clear in b: a=0b101 and b=0b001 give 0b100 &amp; ~0b001 =
        /// 0b100, so true; a=1 and b=3 give 0, so false.
        /// </summary>
        public static bool CheckIfAnyCleared(this ClientSupportedFeaturesOptions a, ClientSupportedFeaturesOptions b)
        {
            return ((a ^ b) & ~b) > 0;
        }

        public static ClientSupportedFeaturesOptions ParseValue(byte[] val)
        {
            if (val == null) throw new ArgumentNullException("val");
            // Keeps only the low three bits of the first byte, so 0xFF parses as 7; the array
            // needs at least one byte.
            return (ClientSupportedFeaturesOptions)(val[0] & 7);
        }
    }
}
