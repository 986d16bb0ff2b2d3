/*
 * String constants naming a timeline counter's minutely, hourly and daily statistics properties.
 */
namespace Cyverex.ServiceManager.Statistics.Contracts.Constants
{
    public static class TimeLineCounterProps
    {
        public const string MinutelyStats = "minutelyStats";
        public const string HourlyStats = "hourlyStats";
        public const string DailyStats = "dailyStats";
    }
}
