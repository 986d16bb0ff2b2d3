using System;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    /// <summary>The test sets the process's local time zone, so it runs alone.</summary>
    [CollectionDefinition(nameof(LocalTimeZoneCollection), DisableParallelization = true)]
    public class LocalTimeZoneCollection
    {
    }

    /// <summary>
    /// The next run time of a monthly schedule on a machine whose local date is not the UTC date. PolicyPlanner's
    /// job reads the rule's schedule, 014's Common.PmSchedule (009's Scheduler.cs holds another PmSchedule in this
    /// namespace's parent, hence the qualified names).
    /// </summary>
    [Collection(nameof(LocalTimeZoneCollection))]
    public class PolicyManagerCommonScheduleEdgeCaseTests
    {
        [Fact]
        public void A_monthly_schedule_on_the_local_day_runs_at_its_local_time()
        {
            var utcNow = DateTime.UtcNow;
            // Late in the UTC day a +14 h zone is already on the next date; early in it a -11 h zone is
            // still on the previous one.
            var ahead = utcNow.Hour >= 10;
            var previous = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", ahead ? "Pacific/Kiritimati" : "Pacific/Pago_Pago");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var localNow = utcNow.ToLocalTime();
                // Ahead: today's local midnight has passed, so the run is on this day next month.
                // Behind: today's local 23:00 is still to come, so the run is today.
                var start = localNow.Date.AddHours(ahead ? 0 : 23);
                var schedule = new Common.PmSchedule
                {
                    IsDisabled = false,
                    ScheduleType = Common.PmScheduleType.Monthly,
                    StartDateTime = start.ToUniversalTime()
                };
                schedule.Monthly.MonthNumbers = (Common.PmMonthEnum)0xFFF;
                schedule.Monthly.Days.DayNumber = localNow.Day;

                var expected = start;
                if (ahead)
                {
                    var month = new DateTime(localNow.Year, localNow.Month, 1).AddMonths(1);
                    while (DateTime.DaysInMonth(month.Year, month.Month) < localNow.Day)
                        month = month.AddMonths(1);
                    expected = new DateTime(month.Year, month.Month, localNow.Day, 0, 0, 0, DateTimeKind.Local);
                }
                Assert.Equal(expected.ToUniversalTime(), schedule.NextRunTime);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", previous);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
