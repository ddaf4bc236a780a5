/*
 * String helpers built on UTF-8 encoding: two SHA-256 hex digests, raw bytes and Base64 text, plus
 * a random password generator.
 */
#nullable enable
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Broker.Application.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns null for null or empty input; otherwise returns 64 lowercase hex characters, two
        /// for each hash byte.
        /// </summary>
        public static string? ComputeSha256Hash(this string rawData)
        {
            if (string.IsNullOrEmpty(rawData))
            {
                return null;
            }
            // Create a SHA256   
            using (var sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                var bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                // Convert byte array to a string   
                var builder = new StringBuilder();
                for (var i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }



        /// <summary>
        /// Produces the same digest as ComputeSha256Hash but in uppercase hex, and it hashes an
        /// empty string instead of returning null.
        /// </summary>
        public static string GetSha256Hash(this string payload)
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            using var hash = new SHA256Managed();
            return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", string.Empty);
        }

        public static byte[] GetBytes(this string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Generates a random password from printable ASCII characters.
        /// </summary>
        /// <param name="length">Password length</param>
        /// <returns></returns>
        public static string GeneratePassword(int length = 64)
        {
            using (var provider = new RNGCryptoServiceProvider())
            {
                // Codes 33 to 126 are the 94 printable ASCII characters other than space.
                var candidateChars = Enumerable.Range(33, 94).ToArray().Select(i => (char) i).ToArray();
                var source = new string(candidateChars);

                var random = new byte[source.Length];
                provider.GetBytes(random);

                // Shuffles the 94 characters by sorting on one random byte each, then takes the
                // first length of them. No character repeats, so any length above 94 still yields
                // 94 characters. Characters with equal bytes keep their original order.
                return new string((
                    from c in source
                    select new {c, b = random[source.IndexOf(c)]}
                    into k
                    orderby k.b
                    select k.c).Take(length).ToArray());
            }
        }

        public static string Base64Encode(this string plainText) {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

    }
}
