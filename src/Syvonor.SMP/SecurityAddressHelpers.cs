/*
 * Builds six-byte device addresses from random data. A resolvable address joins a three-byte prand
 * with three bytes of CryptoToolbox.Ah, computed from a 16-byte irk and the byte-reversed prand.
 * The prand is either passed in and checked by PrandValidate, or drawn by
 * GenerateResolvableRandomAddressPrand. The other two generators take six random bytes and only
 * set or clear the top two bits of the first byte. Each result is wrapped as an Address of
 * AddressType.Static and logged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.SMP
{
    public static class SecurityAddressHelpers
    {
        private static ILogger Logger => LogManager.GetLogger(typeof(SecurityAddressHelpers));


        /// <summary>
        /// Generates the resolvable random address.
        /// </summary>
        /// <param name="irk">The irk.</param>
        /// <returns>Address.</returns>
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        public static Address GenerateResolvableRandomAddress(byte[] irk)
        {
            var addr = GenerateResolvableRandomAddressInternal(irk, null);
            Logger.Debug("GenerateRandomStaticAddress() returns {0}", addr);
            return addr;
        }

        /// <summary>
        /// Generates the resolvable random address.
        /// </summary>
        /// <param name="irk">The irk.</param>
        /// <param name="prand">A previously computed prand.</param>
        /// <returns>Address.</returns>
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        public static Address GenerateResolvableRandomAddress(byte[] irk, byte[] prand)
        {
            return GenerateResolvableRandomAddressInternal(irk, prand);
        }

        /// <summary>
        /// Accepts only three bytes whose first byte has top bits 01, so prand[0] lies in
        /// 0x40..0x7f. The sum test then rejects the two extremes: 0x40 can only be 0x40+0+0 (all
        /// other bits zero), and 0x27d can only be 0x7f+0xff+0xff (all other bits one).
        /// </summary>
        private static bool PrandValidate(byte[] prand)
        {
            if (prand.Length != 3)
                return false;

            if (prand[0] >> 6 != 0x01)
                return false;

            var sum = prand[0] + prand[1] + prand[2];

            if (sum == 0x40 || sum == 0x27d)
                return false;

            return true;
        }


        private static Address GenerateResolvableRandomAddressInternal(byte[] irk, byte[] prand)
        {
            if (irk == null)
                throw new ArgumentNullException(nameof(irk));
            if (irk.Length != 16)
                throw new ArgumentException("Must be 128 bits/16 bytes", nameof(irk));
            if (prand != null && !PrandValidate(prand))
                throw new ArgumentException("A non-null prand invalid", nameof(prand));


            // Works on a copy, so the caller's irk array is not the one passed to Ah.
            irk = irk.ToArray();
            if (Logger.IsDebugEnabled)
                Logger.Debug("GenerateResolvableRandomAddress({0})", irk.DebugBufferToString());

            if (prand == null)
                prand = GenerateResolvableRandomAddressPrand();
            // Ah receives the prand byte-reversed. Writing prand[2], prand[1], prand[0] below puts
            // the original order back in address bytes 0..2, while hash bytes 0..2 land reversed
            // in bytes 3..5.
            prand = prand.Reverse().ToArray();

            var hash = CryptoToolbox.Ah(irk, prand);

            var rndAddr = new byte[6];
            rndAddr[0] = prand[2];
            rndAddr[1] = prand[1];
            rndAddr[2] = prand[0];
            rndAddr[3] = hash[2];
            rndAddr[4] = hash[1];
            rndAddr[5] = hash[0];

            if (Logger.IsDebugEnabled)
                Logger.Debug("prand: {0}, hash: {1}, randomAddress: {2}",
                    prand.DebugBufferToString(),
                    hash.DebugBufferToString(),
                    rndAddr.DebugBufferToString());

            var addr = new Address(AddressType.Static, rndAddr);
            Logger.Debug("GenerateRandomStaticAddress() returns {0}", addr);
            return addr;
        }


        public static byte[] GenerateResolvableRandomAddressPrand()
        {
            byte[] prand;

            var ctr = 0;
            do
            {
                // Allows 101 draws (ctr 0 through 100) before throwing; a draw fails only when its
                // random bits are all zeros or all ones.
                if (ctr++ > 100)
                    throw new InvalidOperationException("Failed to get random data for prand.");

                prand = CryptoToolbox.GetRandomNumber(3);
                // These two steps force the top bits of the first byte to 01, e.g. 0xC5 & 0x7f =
                // 0x45, and 0x45 | 0x40 stays 0x45, so only the sum check can reject the draw.
                prand[0] &= 0x7f;
                prand[0] |= 0x40;
            } while (!PrandValidate(prand));

            return prand;
        }


        /// <summary>
        /// See c.f. Vol. 3, Part C, 10.8.1
        /// </summary>
        /// <returns></returns>
        public static Address GenerateNonResolvablePrivateAddress()
        {
            var rndData = CryptoToolbox.GetRandomNumber(6);
            // Clears the top two bits of the first byte, e.g. 0xFA becomes 0x3A.
            rndData[0] &= 0x3f;
            var addr = new Address(AddressType.Static, rndData);

            Logger.Debug("GenerateNonResolvablePrivateAddress() returns {0}", addr);
            return addr;
        }


        /// <summary>
        /// Generates a static random address.
        /// </summary>
        /// <returns></returns>
        public static Address GenerateStaticRandomAddress()
        {
            var rndData = CryptoToolbox.GetRandomNumber(6);
            // Sets the top two bits of the first byte, e.g. 0x1A becomes 0xDA.
            rndData[0] |= 0xc0;
            var addr = new Address(AddressType.Static, rndData);
            Logger.Debug("GenerateStaticRandomAddress() returns {0}", addr);
            return addr;
        }
    }
}
