using System;

namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// RSA decrypted data
    /// </summary>
    public class NLWSMRSADataDecrypted : INLWSMRSADataDecrypted
    {
        /// <summary>
        /// The arrays are stored as given, not copied.
        /// </summary>
        internal NLWSMRSADataDecrypted(byte[] decryptedData, byte[] macTag)
        {
            this.decryptedData = decryptedData;
            this.macTag = macTag;
        }

        /// <summary>
        /// The decrypted data
        /// </summary>
        public Byte[] decryptedData { get; }
        /// <summary>
        /// The macTag (the hash)
        /// </summary>
        public Byte[] macTag { get; }
    }
}
