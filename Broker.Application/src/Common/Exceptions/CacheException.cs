/*
 * Exception type named for cache errors, constructible with or without a message.
 */
using System;

namespace Broker.Application.Common.Exceptions
{
    public class CacheException : Exception
    {
        public CacheException() : base()
        {
        }

        public CacheException(string message) : base(message)
        {
        }
    }
}
