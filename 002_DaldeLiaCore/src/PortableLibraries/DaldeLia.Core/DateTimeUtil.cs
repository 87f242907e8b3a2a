/*
 * Wraps a DateTime as a DateTimeOffset with zero offset, converting Local values to UTC and
 * treating Unspecified values as already UTC.
 */
using System;

namespace DaldeLia.Core
{
    public static class DateTimeUtil
    {
        public static DateTimeOffset AsUtcDateTimeOffset(this DateTime value)
        {
            DateTime utcValue = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            return new DateTimeOffset(utcValue, TimeSpan.Zero);
        }
    }
}
