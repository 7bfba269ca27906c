using System;
using System.IO;
using System.Security.Cryptography;

namespace Syvonor.Core
{
    public static class AesTools
    {
        /// <summary>
        /// Encrypts one 16-byte block with a 16-byte key (AES-128, no chaining, no padding), the
        /// security function e of the Bluetooth specification. The bytes are used in the order
        /// given.
        /// </summary>
        public static byte[] Encrypt(byte[] plaintextData, byte[] key)
        {
            ValidationHelpers.ValidateBuffer(plaintextData, 16, nameof(plaintextData));
            ValidationHelpers.ValidateBuffer(key, 16, nameof(key));

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                using (var encryptor = aes.CreateEncryptor())
                {
                    return encryptor.TransformFinalBlock(plaintextData, 0, plaintextData.Length);
                }
            }
        }

        /// <summary>
        /// Encrypts a buffer of any length with AES in CBC mode and PKCS7 padding.
        /// </summary>
        public static byte[] EncryptBigBuffer(byte[] data, byte[] key, byte[] iv)
        {
            using (var aes = CreateCbc(key, iv))
            using (var encryptor = aes.CreateEncryptor())
            {
                return Transform(encryptor, data);
            }
        }

        /// <summary>
        /// Reverses EncryptBigBuffer. A wrong key or damaged data throws CryptographicException.
        /// </summary>
        public static byte[] DecryptBigBuffer(byte[] data, byte[] key, byte[] iv)
        {
            using (var aes = CreateCbc(key, iv))
            using (var decryptor = aes.CreateDecryptor())
            {
                return Transform(decryptor, data);
            }
        }

        private static Aes CreateCbc(byte[] key, byte[] iv)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            ValidationHelpers.ValidateBuffer(iv, 16, nameof(iv));

            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            using (var output = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(output, transform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                }

                return output.ToArray();
            }
        }
    }
}
