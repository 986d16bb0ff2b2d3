/*
 * Weekly part of a schedule: a week count and one weekday.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class weeklySchedule
    {
        public int EveryWeekCount { get; set; }
        public scheduleWeekDayType WeekDay { get; set; }
    }
}
