/*
 * Holds the longest time a job may run: five days.
 */
namespace Cyverex.ServiceManager.Jobs;

internal static class Timeouts
{
    internal static TimeSpan MaxJobRunTime = TimeSpan.FromDays(5);
}
