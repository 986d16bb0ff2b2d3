/*
 * Formats dates shifted by a zone offset for display, returning empty for MinValue or MaxValue and
 * leaving values at or before year 100 unshifted.
 */
using System;

namespace Cyverex.ServiceManager.Reporting.Extensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// Values at or before this are printed without the zone shift.
        /// </summary>
        private static DateTime TimeSpanThreshold = new DateTime(100, 1, 1);

        public static string ToStringForZone(this DateTime datetime, TimeSpan zoneOffset)
        {
            return (datetime == DateTime.MinValue || datetime == DateTime.MaxValue)
                ? string.Empty
                : (datetime > TimeSpanThreshold
                    ? (datetime + zoneOffset).ToString()
                    : datetime.ToString());
        }

        public static string ToStringForZone(this DateTimeOffset datetime, TimeSpan zoneOffset)
        {
            // Converts to UTC before adding the offset, so 10:00+02:00 with a +05:00 offset prints
            // 13:00.
            return (datetime == DateTimeOffset.MaxValue || datetime == DateTimeOffset.MinValue)
            ? string.Empty
            : (datetime > TimeSpanThreshold
                ? (datetime.ToUniversalTime() + zoneOffset).DateTime.ToString()
                : datetime.ToString());
        }
    }
}
