using System;

namespace Cyverex.SuspendTool.Extension
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// A date picked in the dialogs is local time without a kind; the delayed-suspend flags store
        /// UTC (their text ends in Z), so it is taken as local and turned into UTC.
        /// </summary>
        public static DateTime AdjustLocalDateTimeFix(this DateTime value)
        {
            return value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
        }
    }
}
