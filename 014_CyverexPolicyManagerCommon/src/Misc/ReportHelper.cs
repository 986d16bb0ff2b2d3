/*
 * Formats the time between two DateTime values as text, choosing one of four formats by span
 * length: hours, minutes, seconds or milliseconds. Minute, second and millisecond fields are
 * zero-padded to two digits, except that zero prints as a single "0".
 */
using System;
namespace Cyverex.PolicyManager.Common.Misc
{
public static class ReportHelper
{
public static string FormatTotalExecutionTime(DateTime startDate, DateTime endDate)
        {
            TimeSpan span = endDate - startDate;
            // For example, a span of 1 h 5 m 3 s has TotalMinutes 65, so it prints "1 h 05 m 03
            // sec".
            if (span.TotalMinutes > 60)
            {
                return string.Format("{0} h {1} m {2} sec",
                    span.TotalHours < 1 ? "0" : Math.Truncate(span.TotalHours).ToString(),
                    span.Minutes == 0 ? "0" : span.Minutes.ToString("D2"),
                    span.Seconds == 0 ? "0" : span.Seconds.ToString("D2"));
            }
            else if (span.TotalSeconds > 60)
            {
                return string.Format("{0} m {1} sec",
                    span.Minutes == 0 ? "0" : span.Minutes.ToString("D2"),
                    span.Seconds == 0 ? "0" : span.Seconds.ToString("D2"));
            }
            else if (span.TotalSeconds > 1)
            {
                return string.Format("{0} sec", span.Seconds == 0 ? "0" : span.Seconds.ToString("D2"));
            }
        
            // Spans of one second or less land here, and so does a negative span when endDate is
            // before startDate.
            return string.Format("{0} ms", span.Milliseconds == 0 ? "0" : span.Milliseconds.ToString("D2"));
        }
    }
}
