/*
 * Converts a DateTime to whole seconds since 1970-01-01 UTC, dropping fractions: 00:01:30.9 UTC
 * gives 90.
 */
using System;

namespace Broker.Application.Common.Extensions
{
    public static class DateTimeExtensions
    {
        public static int ToUnixTimestamp(this DateTime value)
        {
            return (int)Math.Truncate(value.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
        }
    }
}
