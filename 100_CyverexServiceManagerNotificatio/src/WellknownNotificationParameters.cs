/*
 * Lists the change-statistics periods and splits them into two groups: 0 and 1 as
 * time-zone-independent, and the rest.
 */
namespace Cyverex.ServiceManager.Notifications.Contracts
{
    public static class WellknownNotificationParameters
    {
        public static readonly int[] ChangeStatsPeriods = { 0, 1, 7, 30, 90, 180 };

        public static readonly int[] TimeZoneIndependantChangeStatsPeriods = { 0, 1 };

        /// <summary>
        /// Except is evaluated lazily and yields 7, 30, 90, 180.
        /// </summary>
        public static readonly IEnumerable<int> TimeZoneDependantChangeStatsPeriods = ChangeStatsPeriods.Except(TimeZoneIndependantChangeStatsPeriods);
    }
}
