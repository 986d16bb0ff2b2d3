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
        => FormatWithTimeZone(dateTimeOffset.UtcDateTime);
    public static string FormatWithTimeZone(this DateTime dateTime, bool includeMilliseconds = false, bool includeDate = true)
    {
        // Unspecified values are treated as UTC before converting to local time; local values are
        // not shifted.
        if (dateTime.Kind == DateTimeKind.Unspecified)
            dateTime = new DateTime(dateTime.Ticks, DateTimeKind.Utc);
        // Without the date only the time of day and the zone are given, for example
        // "10:00:00 GMT+02:00".
        if (!includeDate)
            return includeMilliseconds ? dateTime.ToLocalTime().ToString("HH:mm:ss.fff \"GMT\"zzz") : dateTime.ToLocalTime().ToString("HH:mm:ss \"GMT\"zzz");
        return includeMilliseconds ? dateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff \"GMT\"zzz") : dateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss \"GMT\"zzz");
    }

    /// <summary>
    /// Drops the fraction of a second, so 00:01:02.345 reads 00:01:02.
    /// </summary>
    public static TimeSpan TrimMilliseconds(this TimeSpan timeSpan)
        => new TimeSpan(timeSpan.Ticks - timeSpan.Ticks % TimeSpan.TicksPerSecond);

    /// <summary>
    /// A local time of day as the time of day it is in UTC today.
    /// </summary>
    public static Microsoft.OData.Edm.TimeOfDay ToUtc(this Microsoft.OData.Edm.TimeOfDay timeOfDay)
        => new Microsoft.OData.Edm.TimeOfDay(DateTime.SpecifyKind(DateTime.Today.AddTicks(timeOfDay.Ticks), DateTimeKind.Local).ToUniversalTime().TimeOfDay.Ticks);

    /// <summary>
    /// A UTC time of day as the local time of day it is today.
    /// </summary>
    public static Microsoft.OData.Edm.TimeOfDay ToLocal(this Microsoft.OData.Edm.TimeOfDay timeOfDay)
        => new Microsoft.OData.Edm.TimeOfDay(DateTime.SpecifyKind(DateTime.UtcNow.Date.AddTicks(timeOfDay.Ticks), DateTimeKind.Utc).ToLocalTime().TimeOfDay.Ticks);
}
