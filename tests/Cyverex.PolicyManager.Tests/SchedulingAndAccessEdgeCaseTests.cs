using System;
using Cyverex.PolicyManager.Common;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    /// <summary>
    /// The next run time the service's planner arms its timer with (PolicyPlanner's job reads the rule's
    /// PmSchedule.NextRunTime).
    /// </summary>
    public class SchedulingAndAccessEdgeCaseTests
    {
        [Fact]
        public void A_two_weekly_schedule_in_its_inactive_week_runs_on_the_first_day_of_the_next_active_week()
        {
            var start = DateTime.UtcNow.Date.AddDays(-10).AddHours(12);
            var schedule = new PmSchedule { IsDisabled = false, ScheduleType = PmScheduleType.Weekly, StartDateTime = start };
            schedule.Weekly.EveryWeeks = 2;
            schedule.Weekly.WeekDays = PmWeekDayEnum.All;

            Assert.Equal(start.AddDays(14).Date, schedule.NextRunTime?.Date);
        }

        [Fact]
        public void A_monthly_schedule_on_day_31_of_february_and_march_runs_on_the_next_march_31()
        {
            var now = DateTime.UtcNow;
            var schedule = new PmSchedule
            {
                IsDisabled = false,
                ScheduleType = PmScheduleType.Monthly,
                StartDateTime = now.Date.AddHours(12)
            };
            schedule.Monthly.MonthNumbers = PmMonthEnum.February | PmMonthEnum.March;
            schedule.Monthly.Days.DayNumber = 31;

            var expected = new DateTime(now.Year, 3, 31, 12, 0, 0, DateTimeKind.Utc);
            if (expected <= now)
                expected = expected.AddYears(1);
            Assert.Equal(expected.Date, schedule.NextRunTime?.Date);
        }
    }
}
