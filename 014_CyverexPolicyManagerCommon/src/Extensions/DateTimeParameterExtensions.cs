using System;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public static class DateTimeParameterExtensions
    {
        /// <summary>
        /// The text a date parameter is passed to a command as: ISO-like with milliseconds and a
        /// literal Z. A local time is converted to UTC first; a UTC or unspecified time is written
        /// as is.
        /// </summary>
        public static string ToUtcParameterText(this DateTime value)
        {
            return (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }
    }
}
