/*
 * Formats DateTime and DateTimeOffset values as text shifted by a given zone offset, with empty
 * text for the min and max sentinels.
 */
using System;

namespace Cyverex.ServiceManager.Graph.Serialization.Extensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// Dates up to this one print unshifted, so a negative offset is never added near
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime TimeSpanThreshold = new DateTime(100, 1, 1);

        public static string ToStringForZone(
            this DateTime datetime,
            TimeSpan zoneOffset
        )
        {
            if (datetime == DateTime.MinValue || datetime == DateTime.MaxValue)
                return string.Empty;

            if (datetime <= TimeSpanThreshold)
                return datetime.ToString();

            // The offset is added to the clock time whatever its Kind: 10:00 plus 2 hours prints
            // 12:00.
            var timeZonedDate = datetime + zoneOffset;
            return timeZonedDate.ToString();
        }

        public static string ToStringForZone(
            this DateTimeOffset datetime,
            TimeSpan zoneOffset
        )
        {
            if (
                datetime == DateTimeOffset.MaxValue
                || datetime == DateTimeOffset.MinValue
            )
                return string.Empty;

            if (datetime <= TimeSpanThreshold)
                return datetime.ToString();

            // Going through UTC drops the value's own offset: 10:00 +02:00 becomes 08:00, then a
            // +05:00 zone prints 13:00.
            var dateOffset = datetime.ToUniversalTime() + zoneOffset;
            var timeZonedDate = dateOffset.DateTime;
            return timeZonedDate.ToString();
        }
    }
}
