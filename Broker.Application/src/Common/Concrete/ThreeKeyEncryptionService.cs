/*
 * Encrypts and decrypts strings with Rijndael in CBC mode, using a 128-bit block and key, where
 * the key is derived from several keys joined together. Encrypt derives the key with PBKDF2 from
 * the joined keys and a 16-byte salt, then encrypts with a separate 16-byte IV. It returns Base64
 * of the salt, the IV and the ciphertext, in that order. Decrypt splits that same layout and
 * repeats the derivation, so both sides must get the same keys in the same order.
 */
using System;
using Broker.Application.Common.Interfaces;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace Broker.Application.Common.Concrete
{
    /// <inheritdoc />
    public class ThreeKeyEncryptionService : IEncryptionService
    {
        /// <summary>
        /// Used as both the block size and the key size in bits: 128 bits gives a 16-byte key and a
        /// 16-byte block.
        /// </summary>
        private const int Keysize = 128;
        /// <summary>
        /// PBKDF2 iteration count; Encrypt and Decrypt must use the same value, or the derived keys
        /// differ.
        /// </summary>
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Empty or null plain text returns an empty string without checking the keys. A given
        /// predictableIvString must be Base64 of 16 bytes, such as GenerateEncodedRandomEntropy
        /// returns. It becomes both the salt and the IV, so the same text, keys and string always
        /// give the same output; without it, both are new random values.
        /// </summary>
        public string Encrypt(string plainText, string[] encryptionKeys, string predictableIvString = "")
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            if (encryptionKeys == null || encryptionKeys.Length == 0)
            {
                throw new Exception("No encryption keys provided");
            }
            
            // Keys are joined with '-', so order matters: "a" and "b" give "a-b", while "b" and
            // "a" give "b-a". A single key "a-b" derives the same key as the pair.
            var combinedKeys = string.Join('-', encryptionKeys);

            // ivStringBytes is the key-derivation salt; entropy is the cipher IV.
            var ivStringBytes = !string.IsNullOrEmpty(predictableIvString) ? Convert.FromBase64String(predictableIvString) : GenerateRandomEntropy();
            var entropy = !string.IsNullOrEmpty(predictableIvString) ? Convert.FromBase64String(predictableIvString) : GenerateRandomEntropy();
            
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            using (var password = new Rfc2898DeriveBytes(combinedKeys, ivStringBytes, DerivationIterations))
            {
                //the key here is irrelevant to how secure it is
                //we want a predictable key and iv for package to package compatibility
                var keyBytes = password.GetBytes(Keysize / 8); // diving by 8 bits per byte

                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, entropy))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // Flushing the final block writes the padded last block into the
                                // memory stream before it is read below.
                                cryptoStream.FlushFinalBlock();

                                // Layout: 16 salt bytes, 16 IV bytes, then the ciphertext padded
                                // to whole 16-byte blocks. A 5-byte text pads to 16, giving 48
                                // bytes, or 64 Base64 characters.
                                var cipherTextBytes = ivStringBytes.Concat(entropy).ToArray().Concat(memoryStream.ToArray()).ToArray();

                                memoryStream.Close();
                                cryptoStream.Close();

                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string for empty input and null for any failure, such as missing keys,
        /// malformed Base64 or a padding error from a wrong key, because every exception is caught
        /// and logged at debug level.
        /// </summary>
        public string Decrypt(string cipherText, string[] encryptionKeys)
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText))
                {
                    return "";
                }

                if (encryptionKeys == null || encryptionKeys.Length == 0)
                {
                    throw new Exception("No encryption keys provided");
                }
                
                var combinedKeys = string.Join('-', encryptionKeys);

                var cipherTextWithIv = Convert.FromBase64String(cipherText);

                // Splits the layout written by Encrypt: bytes 0 to 15 are the salt, 16 to 31 the
                // IV, and the rest the ciphertext.
                var ivStringBytes = cipherTextWithIv.Take(16).ToArray();
                var entropy = cipherTextWithIv.Skip(16).Take(16).ToArray();
                var cipherTextBytes = cipherTextWithIv.Skip(32).Take(cipherTextWithIv.Length - 32).ToArray();

                using (var password = new Rfc2898DeriveBytes(combinedKeys, ivStringBytes, DerivationIterations))
                {
                    //the key here is irrelevant to how secure it is
                    //we want a predictable key and iv for package to package compatibility
                    var keyBytes = password.GetBytes(Keysize / 8);

                    using (var symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.BlockSize = Keysize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;

                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, entropy))
                        {
                            using (var memoryStream = new MemoryStream(cipherTextBytes))
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                                {
                                    // Plain text is never longer than its padded ciphertext, so
                                    // this buffer is big enough. ReadAtLeast, without throwing at
                                    // end of stream, returns the count actually decrypted, which
                                    // leaves out the padding.
                                    var plainTextBytes = new byte[cipherTextBytes.Length];
                                    var decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes, plainTextBytes.Length, false);
                                    memoryStream.Close();
                                    cryptoStream.Close();
                                    return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug(e, "Decryption Failed");
                return null;
            }
        }

        /// <summary>
        /// Generate random 16 byte value to be used as salt or IV in
        /// AES encryption
        /// </summary>
        private static byte[] GenerateRandomEntropy()
        {
            var randomBytes = new byte[16];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(randomBytes);
                return randomBytes;
            }
        }

        /// <summary>
        /// Base64 of 16 random bytes, the form that Encrypt accepts as predictableIvString.
        /// </summary>
        public string GenerateEncodedRandomEntropy()
        {
            return Convert.ToBase64String(GenerateRandomEntropy());
        }
    }
}
