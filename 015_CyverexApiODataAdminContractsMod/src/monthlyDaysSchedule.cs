/*
 * Day choice inside a monthly schedule: Type picks either a day number or a weekday, and
 * WeekDayInMonth gives which week of the month.
 */
using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class monthlyDaysSchedule
    {
        public scheduleMonthDayType Type { get; set; }
        public int DayNumber { get; set; }
        public scheduleWeekDayType WeekDay { get; set; }
        public scheduleMonthWeekNumberType WeekDayInMonth { get; set; }
    }
}
