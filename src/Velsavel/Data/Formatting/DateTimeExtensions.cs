using System;

namespace Velsavel.Data.Formatting
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, as a reading's or a note's Timestamp stores; a time of unspecified kind is taken as local.
        /// </summary>
        public static long ToUtcTimestamp(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        }
    }
}
