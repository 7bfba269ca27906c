using Syvonor.SMP;
using Domain = Syvonor.Domain;

namespace Syvonor.CPD
{
    /// <summary>
    /// Represents security helper methods.
    /// </summary>
    public static class SecurityHelpers
    {
        /// <summary>
        /// Length of an identity resolving key: 128 bits.
        /// </summary>
        public const int IdentityResolvingKeyLenBytes = 16;

        /// <summary>
        /// Generates the ir key.
        /// </summary>
        /// <returns>The new key.</returns>
        public static byte[] GenerateIrk()
        {
            // 16 random bytes, which gives a 128-bit identity resolving key.
            return CryptoToolbox.GetRandomNumber(16);
        }

        /// <summary>
        /// Generates a static random address.
        /// </summary>
        /// <returns>An address.</returns>
        public static Domain.AddressWithoutType GenerateStaticRandomAddress()
        {
            // Both address generators only forward to SecurityAddressHelpers.
            return SecurityAddressHelpers.GenerateStaticRandomAddress();
        }

        /// <summary>
        /// Generates a non resolvable private address.
        /// </summary>
        /// <returns>An address.</returns>
        public static Domain.AddressWithoutType GenerateNonResolvablePrivateAddress()
        {
            return SecurityAddressHelpers.GenerateNonResolvablePrivateAddress();
        }
    }
}
