using System;
using System.Security.Cryptography;

namespace Syvonor.SMP
{
    /// <summary>
    /// Random implementation using <see cref="RNGCryptoServiceProvider"/>
    /// </summary>
    public class RNGCryptoServiceProviderRandom : IRandom, IDisposable
    {
        private readonly RNGCryptoServiceProvider _rngCryptoServiceProvider;

        /// <summary>
        /// Creates the underlying cryptographic random number generator
        /// </summary>
        public RNGCryptoServiceProviderRandom()
        {
            _rngCryptoServiceProvider = new RNGCryptoServiceProvider();
        }

        public void NextBytes(byte[] buffer)
        {
            // Fills the whole buffer with cryptographically strong bytes. A null buffer throws.
            _rngCryptoServiceProvider.GetBytes(buffer);
        }

        public void Dispose()
        {
            _rngCryptoServiceProvider.Dispose();
        }
    }
}
