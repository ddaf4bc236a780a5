/*
 * Adds a byte-array extension that returns the standard Base64 text of the bytes.
 */
#nullable enable
using System;

namespace Broker.Application.Common.Extensions
{
    public static class ByteExtensions
    {
        public static string Base64Encode(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }
        
    }
}
