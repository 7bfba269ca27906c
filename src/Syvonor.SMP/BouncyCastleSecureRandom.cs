/*
 * Adapts a BouncyCastle SecureRandom to IRandom by filling each caller buffer from it; Dispose
 * releases nothing.
 */
using Org.BouncyCastle.Security;

namespace Syvonor.SMP
{
    class BouncyCastleSecureRandom : IRandom
    {
        private readonly SecureRandom _rnd;

        public BouncyCastleSecureRandom()
        {
            _rnd = new SecureRandom();
        }

        public void NextBytes(byte[] buffer)
        {
            _rnd.NextBytes(buffer);
        }

        public void Dispose()
        {
        }
    }
}
