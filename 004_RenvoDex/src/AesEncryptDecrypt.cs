/*
 * Encrypts and decrypts short strings with AES-GCM through BouncyCastle, using one static key
 * shared by both methods. Encrypt draws a fresh random 12-byte nonce on every call and returns
 * Base64 of the nonce followed by the ciphertext and the 16-byte tag. Decrypt expects exactly that
 * layout: it splits off the nonce and lets GCM check the tag before it returns UTF-8 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace RenvoDex
{
    internal class AesEncryptDecrypt
    {
        // Define constants
        private const int NonceSize = 12;
        private const int TagSize = 16;
        /// <summary>
        /// Both methods build their KeyParameter from this array, so text written by Encrypt can be
        /// read back only while the array stays unchanged. Its 16-byte length selects AES-128.
        /// </summary>
        private static byte[] key = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public static string Encrypt(string toEncrypt)
        {
            // Convert string to bytes
            byte[] data = System.Text.Encoding.UTF8.GetBytes(toEncrypt);

            // Generate a secure random nonce
            byte[] nonce = new byte[NonceSize];
            var rng = new Org.BouncyCastle.Security.SecureRandom();
            rng.NextBytes(nonce);

            // Initialize AES-GCM engine
            var cipher = new GcmBlockCipher(new AesEngine());
            // The tag length is given in bits, so TagSize 16 becomes 128, and Decrypt must pass
            // the same value.
            var parameters = new AeadParameters(new KeyParameter(key), TagSize * 8, nonce);
            cipher.Init(true, parameters);

            // Encrypt the data
            byte[] encrypted = new byte[cipher.GetOutputSize(data.Length)];
            int len = cipher.ProcessBytes(data, 0, data.Length, encrypted, 0);
            // DoFinal appends the tag. For a 5-byte input, GetOutputSize gives 21, the combined
            // array is 33 bytes and the Base64 result is 44 characters.
            len += cipher.DoFinal(encrypted, len);

            // Combine nonce and ciphertext into one array: [nonce][ciphertext]
            byte[] combined = new byte[nonce.Length + encrypted.Length];
            System.Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
            System.Buffer.BlockCopy(encrypted, 0, combined, nonce.Length, encrypted.Length);

            return Convert.ToBase64String(combined);
        }

        public static string Decrypt(string encryptedB64)
        {
            // Convert Base64 string to combined byte array
            var combined = Convert.FromBase64String(encryptedB64);

            // 28 bytes is the smallest valid input, which is a nonce plus a tag around empty
            // plaintext. Anything shorter cannot be split.
            if (combined.Length < NonceSize + TagSize)
            {
                throw new ArgumentException("Invalid combined data length", "encryptedData");
            }

            // Extract nonce
            byte[] nonce = new byte[NonceSize];
            Buffer.BlockCopy(combined, 0, nonce, 0, NonceSize);

            // Extract ciphertext + tag
            int cipherTextLength = combined.Length - NonceSize;
            byte[] cipherText = new byte[cipherTextLength];
            Buffer.BlockCopy(combined, NonceSize, cipherText, 0, cipherTextLength);

            // Initialize AES-GCM engine
            var cipher = new GcmBlockCipher(new AesEngine());
            var parameters = new AeadParameters(new KeyParameter(key), TagSize * 8, nonce);
            cipher.Init(false, parameters);

            // Decrypt plaintext
            byte[] plainBytes = new byte[cipher.GetOutputSize(cipherText.Length)];
            int len = cipher.ProcessBytes(cipherText, 0, cipherText.Length, plainBytes, 0);
            try
            {
                // DoFinal checks the tag. A different key, a changed nonce or altered bytes fail
                // here and are rethrown as CryptographicException.
                len += cipher.DoFinal(plainBytes, len);
            }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
            {
                throw new CryptographicException("Authentication failed (bad MAC).");
            }

            // Resize to actual length
            if (len != plainBytes.Length)
            {
                // Runs only when DoFinal wrote fewer bytes than GetOutputSize reserved. The
                // trimmed copy keeps unused trailing bytes out of the decoded string.
                byte[] temp = new byte[len];
                Buffer.BlockCopy(plainBytes, 0, temp, 0, len);
                return Encoding.UTF8.GetString(temp);
            }

            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
