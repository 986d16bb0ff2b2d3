namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class DateExtension
{
    public static bool IsOutdated(this DateTime? dateTime, TimeSpan period)
    {
        if (!dateTime.HasValue)
            return true;
        return dateTime.Value.IsOutdated(period);
    }

    public static bool IsOutdated(this DateTime dateTime, TimeSpan period)
    {
        var utc = DateTime.UtcNow;
        // Future dates never count as outdated. The comparison uses UtcNow, so local-kind values
        // are compared as if they were UTC.
        if (dateTime > utc)
            //Is in the future
            return false;
        return utc - dateTime > period;
    }
    public static string FormatWithTimeZone(this DateTimeOffset dateTimeOffset)
        => FormatWithTimeZone(dateTimeOffset.DateTime);
    public static string FormatWithTimeZone(this DateTime dateTime, bool includeMilliseconds = false)
    {
        // Unspecified values are treated as UTC before converting to local time; local values are
        // not shifted.
        if (dateTime.Kind == DateTimeKind.Unspecified)
            dateTime = new DateTime(dateTime.Ticks, DateTimeKind.Utc);
        return includeMilliseconds ? dateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff \"GMT\"zzz") : dateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss \"GMT\"zzz");
    }
}
