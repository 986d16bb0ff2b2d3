/*
 * Settings for how often change stats are monitored, one minute by default.
 */
namespace Cyverex.ServiceManager.Statistics.Contracts
{
    public sealed class StatsSettings
    {
        public TimeSpan MonitorChangeStatsInterval { get; set; } = TimeSpan.FromMinutes(1);
    }
}
