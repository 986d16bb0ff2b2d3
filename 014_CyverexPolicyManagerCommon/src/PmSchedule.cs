/*
 * Computes when a scheduled policy task should next run, from a serializable schedule that holds
 * an enabled flag, a type string, a UTC start time cut to the minute, and one settings object per
 * schedule type. NextRunTime reads the current UTC time rounded to the nearest minute and moves
 * the start across a daylight-saving offset change. It then branches on ScheduleType into a
 * one-time, hourly, daily, weekly or monthly calculation and returns a UTC time or null. The
 * monthly branch works in local time through the static month-mask and weekday helpers at the end.
 * An exception inside the per-type calculation is traced and yields null.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PmSchedule
    {
        /// <summary>
        /// Set from the clock without going through the StartDateTime setter, so the constructor
        /// strips the seconds and milliseconds itself.
        /// </summary>
        private DateTime _startDateTime = DateTime.UtcNow;

        /// <summary>
        /// New schedules start disabled and Daily, and each sub-schedule object exists so
        /// NextRunTime and IsEqual can read its members. XmlSerializer calls this constructor
        /// before it applies values, so any value absent from the XML keeps these defaults.
        /// </summary>
        public PmSchedule()
        {
            NormalizeStartDateTime();
            IsDisabled = true;
            ScheduleType = PmScheduleType.Daily;
            Hourly = new PmHourlySchedule();
            Daily = new PmDailySchedule();
            Weekly = new PmWeeklySchedule();
            Monthly = new PmMonthlySchedule();
        }

        [XmlAttribute("isDisabled")] [DataMember] public bool IsDisabled { get; set; }

        [XmlAttribute("type")] [DataMember] public string ScheduleType { get; set; }

        [XmlAttribute("startDateTime")]
        [DataMember]
        public DateTime StartDateTime
        {
            get => _startDateTime;
            set
            {
                // Local and Unspecified kinds are rejected, so callers must convert to UTC before
                // assigning.
                if (value.Kind != DateTimeKind.Utc)
                {
                    throw new ArgumentException();
                }

                // Seconds and fractions are dropped, e.g. 10:15:59.9 becomes 10:15:00, so start
                // times compare cleanly with the minute-rounded now in NextRunTime.
                _startDateTime = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, DateTimeKind.Utc);
            }
        }

        [XmlElement("Hourly")] [DataMember] public PmHourlySchedule Hourly { get; set; }

        [XmlElement("Daily")] [DataMember] public PmDailySchedule Daily { get; set; }

        [XmlElement("Weekly")] [DataMember] public PmWeeklySchedule Weekly { get; set; }

        [XmlElement("Monthly")] [DataMember] public PmMonthlySchedule Monthly { get; set; }

        /// <summary>
        /// Compares by value, not by reference. For the hourly, daily and weekly parts it checks
        /// only the members NextRunTime reads, and WeekDays is compared as a whole mask. The
        /// monthly part is handed to PmMonthlySchedule.IsEqual. Both schedules and their
        /// sub-schedules must be non-null.
        /// </summary>
        public static bool IsEqual(PmSchedule obj1, PmSchedule obj2)
        {
            return obj1.StartDateTime == obj2.StartDateTime && obj1.IsDisabled == obj2.IsDisabled && obj1.ScheduleType == obj2.ScheduleType
                && obj1.Hourly.EveryHours == obj2.Hourly.EveryHours && obj1.Hourly.EveryMinutes == obj2.Hourly.EveryMinutes
                && obj1.Daily.EveryDays == obj2.Daily.EveryDays
                && obj1.Weekly.EveryWeeks == obj2.Weekly.EveryWeeks && obj1.Weekly.WeekDays == obj2.Weekly.WeekDays
                && PmMonthlySchedule.IsEqual(obj1.Monthly, obj2.Monthly);
        }

        [XmlIgnore]
        public DateTime? NextRunTime
        {
            // Reads the clock on every call, so two reads can give different results. A disabled
            // schedule returns null before any calculation.
            get
            {
                // Validate enabled
                if (IsDisabled)
                {
                    Trace.TraceInformation("[PmSchedule.NextRunTime]: Scheduler is disabled.");
                    return null;
                }

                //fix for start datetime gets set back by one hour..      
                var startDatetime = StartDateTime;
                // Rounding to the nearest minute lets a call made up to 30 seconds before a start
                // minute count as that minute.
                var now = RoundOffTime(DateTime.UtcNow);
                var nowoffset = TimeZoneInfo.Local.GetUtcOffset(now);
                var startoffset = TimeZoneInfo.Local.GetUtcOffset(StartDateTime);
                var nextnowoffset = TimeZoneInfo.Local.GetUtcOffset(now.AddDays(1));

                // A non-zero difference means the local UTC offset at the start time differs from
                // the one now. Example: the start is 08:00 UTC at offset +1 (09:00 local) and now
                // is at +2. The difference is 1 hour, and the start becomes 07:00 UTC, which keeps
                // 09:00 local for interval-based schedules.
                var timeOffset = nowoffset - startoffset;
                if (Math.Abs(timeOffset.TotalHours) > 0 && startDatetime < now)
                {
                    timeOffset = nowoffset - nextnowoffset;

                    // The shift is applied only when the offset will not change again within the
                    // next 24 hours. It uses Convert.ToInt32, so the offset difference is rounded
                    // to whole hours.
                    if (timeOffset.TotalHours == 0)
                    {
                        Trace.TraceInformation($"Offset : {nowoffset - startoffset}");
                        timeOffset = nowoffset - startoffset;
                        startDatetime = StartDateTime.AddHours(-Convert.ToInt32(timeOffset.TotalHours));
                    }
                }

                DateTime? nextTime = null;
                try
                {
                    Trace.TraceInformation($"[PmSchedule.NextRunTime]: Schedule type '{ScheduleType}', StartDateTimeFixed={startDatetime:o}, Now={now:o}");

                    // A one-time schedule yields its start only while the start is still ahead;
                    // after that the result is null.
                    if (ScheduleType == PmScheduleType.OneTime)
                    {
                        if (now < startDatetime)
                        {
                            nextTime = startDatetime;
                        }
                    }
                    else if (ScheduleType == PmScheduleType.Hourly)
                    {
                        // A zero-length or negative interval would make the division below
                        // meaningless, so it is rejected.
                        if (Hourly.EveryHours < 0 || Hourly.EveryMinutes < 0 || Hourly.EveryHours == 0 && Hourly.EveryMinutes == 0)
                        {
                            Trace.TraceWarning("[PmSchedule.NextRunTime]: Error in values: EveryHours = {0}, EveryMinutes = {1}", Hourly.EveryHours, Hourly.EveryMinutes);
                            return null;
                        }

                        if (now < startDatetime)
                        {
                            nextTime = startDatetime;
                        }
                        else
                        {
                            // The result is the first interval boundary strictly after now.
                            // Example: start 10:00, interval 1h30m, now 13:10: 190 minutes / 90 =
                            // 2, plus 1 gives 3, so the result is 10:00 + 270 minutes = 14:30. If
                            // now is exactly 13:00, the count is also 3, so a boundary equal to
                            // now is skipped.
                            var diffTicks = now.Ticks - startDatetime.Ticks;
                            var intervalTicks = new TimeSpan(Hourly.EveryHours, Hourly.EveryMinutes, 0).Ticks;
                            var intervalCount = diffTicks / intervalTicks + 1;
                            nextTime = startDatetime.AddTicks(intervalTicks * intervalCount);
                        }
                    }
                    else if (ScheduleType == PmScheduleType.Daily)
                    {
                        if (Daily.EveryDays <= 0)
                        {
                            Trace.TraceWarning("[PmSchedule.NextRunTime]: Error in value: EveryDays = {0}", Daily.EveryDays);
                            return null;
                        }

                        if (now < startDatetime)
                        {
                            nextTime = startDatetime;
                        }
                        else
                        {
                            // TimeSpan.Days drops the partial day, so the result is always after
                            // now. Example: every 3 days, now 7 days 1 hour after the start: 7 / 3
                            // = 2, so the result is the start plus 9 days. At 5 days 23 hours, 5 /
                            // 3 = 1 gives the start plus 6 days, which is 1 hour after now.
                            var diffDays = now - startDatetime;
                            var intervalCount = diffDays.Days / Daily.EveryDays;
                            nextTime = startDatetime.AddDays(Daily.EveryDays * (intervalCount + 1));
                        }
                    }
                    else if (ScheduleType == PmScheduleType.Weekly)
                    {
                        if (Weekly.EveryWeeks <= 0 || Weekly.WeekDays == PmWeekDayEnum.Undefined)
                        {
                            Trace.TraceWarning("[PmSchedule.NextRunTime]: Error in values: EveryWeeks = {0}, WeekDays = {1}", Weekly.EveryWeeks, Weekly.WeekDays);
                            return null;
                        }

                        // Weeks here are 7-day blocks anchored at the start date, not calendar
                        // weeks. When now precedes the start, scanning begins at the start itself.
                        var weekIntervalCount = 0;
                        var dayIntervalCount = 0;
                        if (now >= startDatetime)
                        {
                            var diffDays = now - startDatetime;
                            weekIntervalCount = diffDays.Days / 7;
                            dayIntervalCount = diffDays.Days % 7;
                        }

                        // A block that is not a multiple of EveryWeeks is inactive. The count is
                        // rounded up to the next active block, and that block is scanned from its
                        // first day. Example: EveryWeeks 2, now 10 days after the start: block 1
                        // with day 3 becomes block 2 with day 0, so scanning begins at the start
                        // plus 14 days.
                        var div = weekIntervalCount % Weekly.EveryWeeks;
                        if (div > 0)
                        {
                            weekIntervalCount += Weekly.EveryWeeks - div;
                            dayIntervalCount = 0;
                        }

                        // Calculate the start datetime of the iteration near to now date
                        var iterationStartDatetime = startDatetime.AddDays(7 * weekIntervalCount);

                        // Lookup for the nearest date day by day (rest of this active week)
                        for (var dayInc = dayIntervalCount; dayInc < 7; dayInc++)
                        {
                            var d = iterationStartDatetime.AddDays(dayInc);
                            var weekDay = PmWeeklySchedule.FromDayOfWeek(d.DayOfWeek);
                            // A day qualifies only if its weekday flag from FromDayOfWeek is fully
                            // contained in the WeekDays mask and it falls strictly after now. Each
                            // candidate keeps the start's time of day.
                            if (now < d && (weekDay & Weekly.WeekDays) == weekDay)
                            {
                                nextTime = d;
                                break;
                            }
                        }

                        // Calculate the nearest date day by day (next active week)
                        if (nextTime == null)
                        {
                            // If no day is left in the current active block, the first matching
                            // day of the next active block, EveryWeeks blocks later, is taken.
                            for (var dayInc = 0; dayInc < 7; dayInc++)
                            {
                                var d = iterationStartDatetime.AddDays(7 * Weekly.EveryWeeks + dayInc);
                                var weekDay = PmWeeklySchedule.FromDayOfWeek(d.DayOfWeek);
                                if (now < d && (weekDay & Weekly.WeekDays) == weekDay)
                                {
                                    nextTime = d;
                                    break;
                                }
                            }
                        }
                    }
                    else if (ScheduleType == PmScheduleType.Monthly)
                    {
                        var isGreaterByTime = false;
                        var isGreaterByLiveDay = false;
                        var needChangeMonth = false;
                        var normalDay = 0;
                        var normalMonth = 0;
                        var normalYear = 0;

                        // The monthly calculation uses local calendar days and wall-clock time. It
                        // uses StartDateTime directly, so the offset shift above does not affect
                        // this branch, and the start's day is not used as a lower bound.
                        var localNow = now.ToLocalTime();
                        var localStart = StartDateTime.ToLocalTime();
                        var startHour = localStart.Hour;
                        var startMinute = localStart.Minute;

                        // True when today's slot at the start's local hour and minute has already
                        // been reached, including the exact minute.
                        if (startHour < localNow.Hour || (startHour == localNow.Hour && startMinute <= localNow.Minute))
                        {
                            isGreaterByTime = true;
                        }

                        if (Monthly.Days.Type == PmMonthDayType.Number)
                        {
                            if (Monthly.Days.DayNumber == 0 || Monthly.MonthNumbers == PmMonthEnum.Undefined)
                            {
                                Trace.TraceWarning("[PmSchedule.NextRunTime]: Error in values: DayNumber = {0}, MonthNumbers = {1}", Monthly.Days.DayNumber, Monthly.MonthNumbers);
                                return null;
                            }

                            // Normalize the day of the month
                            normalDay = Monthly.Days.DayNumber;

                            // The requested day counts as passed if it is earlier in this month,
                            // or is today with the slot reached, which forces the next flagged
                            // month.
                            if (normalDay < localNow.Day || (normalDay == localNow.Day && isGreaterByTime))
                            {
                                isGreaterByLiveDay = true;
                            }

                            // Normalize the month of the year
                            if (Monthly != null && IsCurrentMonth(localNow, Monthly.MonthNumbers) && !isGreaterByLiveDay)
                            {
                                normalMonth = localNow.Month;
                            }
                            else
                            {
                                normalMonth = GetNextMonth(localNow.Month, Monthly.MonthNumbers, out needChangeMonth);
                            }

                            // Each pass tries the chosen year, month and day. An invalid
                            // combination, such as day 31 in April, moves on to the next flagged
                            // month, and any year wrap is accumulated.
                            var isDateNormalized = false;
                            var normalizationInc = 0;
                            while (!isDateNormalized)
                            {
                                normalizationInc++;

                                // At most 11 attempts are made before the loop gives up and
                                // returns null.
                                if (normalizationInc >= 12)
                                {
                                    return null;
                                }

                                try
                                {
                                    // The constructed value is discarded; a successful
                                    // construction only confirms that the day exists in that
                                    // month.
                                    new DateTime(needChangeMonth ? localNow.Year + 1 : localNow.Year, normalMonth, normalDay);
                                    isDateNormalized = true;
                                }
                                catch (Exception)
                                {
                                    // The day range of the  month is probably wrong.
                                    // Move to the next normalized month.
                                    var monthBefore = normalMonth;
                                    normalMonth = GetNextMonth(normalMonth, Monthly.MonthNumbers, out var wrapped);
                                    needChangeMonth = needChangeMonth || wrapped;
                                    // GetNextMonth returns the same month when it is the only
                                    // flagged one, so retrying could never succeed.
                                    if (monthBefore == normalMonth)
                                    {
                                        // Got the same month number => exit
                                        return null;
                                    }
                                }
                            }
                        }
                        else if (Monthly.Days.Type == PmMonthDayType.WeekDay)
                        {
                            if (Monthly.MonthNumbers == PmMonthEnum.Undefined)
                            {
                                Trace.TraceWarning("[PmSchedule.NextRunTime]: Error in value: MonthNumbers = {0}", Monthly.MonthNumbers);
                                return null;
                            }

                            // The weekday rule is first resolved within the current month. After a
                            // month change it is resolved again from the first of the target
                            // month, because the day number differs from month to month.
                            normalDay = GetDayInThisMonthByScheduleDay(localNow, Monthly.Days);
                            if (Monthly != null && IsCurrentMonth(localNow, Monthly.MonthNumbers))
                            {
                                // Today is right date?
                                if (normalDay > localNow.Day || (normalDay == localNow.Day && !isGreaterByTime))
                                {
                                    normalMonth = localNow.Month;
                                }
                                else
                                {
                                    normalMonth = GetNextMonth(localNow.Month, Monthly.MonthNumbers, out needChangeMonth);
                                    normalDay = GetDayInThisMonthByScheduleDay(new DateTime(needChangeMonth ? localNow.Year + 1 : localNow.Year, normalMonth, 1), Monthly.Days);
                                }
                            }
                            else
                            {
                                normalMonth = GetNextMonth(localNow.Month, Monthly.MonthNumbers, out needChangeMonth);
                                normalDay = GetDayInThisMonthByScheduleDay(new DateTime(needChangeMonth ? localNow.Year + 1 : localNow.Year, normalMonth, 1), Monthly.Days);
                            }
                        }
                        else
                        {
                            // normalMonth stays 0 here, so the DateTime constructor below throws,
                            // and the outer catch leaves the result null.
                            Trace.TraceWarning("[PmSchedule.NextRunTime]: Unsupported type of Days");
                        }

                        // Calculate the final year
                        if (needChangeMonth)
                        {
                            normalYear = localNow.Year + 1;
                        }
                        else
                        {
                            normalYear = localNow.Year;
                        }

                        // The result is built from the start's local hour and minute on the chosen
                        // local date and then converted to UTC, so the wall-clock run time holds
                        // across offset changes.
                        var normalizedTime = StartDateTime.ToLocalTime();
                        var vis = new DateTime(normalYear, normalMonth, normalDay, normalizedTime.Hour, normalizedTime.Minute, 0, DateTimeKind.Local);
                        vis = vis.ToUniversalTime();
                        nextTime = vis;
                    }
                }
                catch (Exception e)
                {
                    // Only the message is traced. Any time assigned before the exception is still
                    // returned; otherwise the result is null.
                    Trace.TraceError("[PmSchedule.NextRunTime]: {0}", e.Message);
                }

                Trace.TraceInformation($"[PmSchedule.NextRunTime]: nowDate:{now.ToLocalTime()}");
                Trace.TraceInformation($"[PmSchedule.NextRunTime]: NextRunTime:{(nextTime == null ? string.Empty : nextTime.Value.ToLocalTime().ToString())}");
                return nextTime;
            }
        }

        private void NormalizeStartDateTime()
        {
            _startDateTime = _startDateTime.AddSeconds(-1 * _startDateTime.Second);
            _startDateTime = _startDateTime.AddMilliseconds(-1 * _startDateTime.Millisecond);
        }

        /// <summary>
        /// Rounds to the nearest minute, with 30 seconds rounding up: 10:15:30 becomes 10:16 and
        /// 10:15:29.9 becomes 10:15. The result always has DateTimeKind.Unspecified, whatever the
        /// input's Kind.
        /// </summary>
        public static DateTime RoundOffTime(DateTime time)
        {
            var limit = new TimeSpan(0, 0, 30);
            var date = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            if (time - date >= limit)
            {
                date = date.AddMinutes(1);
            }

            return date;
        }

        /// <summary>
        /// Returns the day number of the nth or last given weekday in the month of date; for other
        /// WeekDayInMonth values it returns 0. Only the year and month of date are used.
        /// </summary>
        internal static int GetDayInThisMonthByScheduleDay(DateTime date, PmMonthlyScheduleDays scheduleDay)
        {
            var normalDay = 0;
            if (scheduleDay.WeekDayInMonth >= PmMonthWeekNumberEnum.First && scheduleDay.WeekDayInMonth <= PmMonthWeekNumberEnum.Fourth)
            {
                var firstDayOfMonth = new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Utc).Date;
                // The weekday difference is wrapped into 0..6 to find the first occurrence, and
                // then (cast value − 1) weeks are added. Example: the month starts on Thursday (4)
                // and the rule asks for Tuesday (2): −2 becomes 5, so the first Tuesday is day 6
                // and the third is day 20.
                var d = scheduleDay.WeekDay - firstDayOfMonth.DayOfWeek;
                if (d < 0)
                {
                    d = 7 + d;
                }

                var tmpDay = firstDayOfMonth.AddDays(d);
                tmpDay = tmpDay.AddDays(7 * ((int) scheduleDay.WeekDayInMonth - 1));
                normalDay = tmpDay.Day;
            }
            else if (scheduleDay.WeekDayInMonth == PmMonthWeekNumberEnum.Last)
            {
                // The last day of the month is found as the first of the next month minus one day,
                // which handles month lengths and leap years.
                var lastDayOfMonth = new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Utc).Date;
                lastDayOfMonth = lastDayOfMonth.AddMonths(1);

                // Subtract a next day from the first day of month
                lastDayOfMonth = lastDayOfMonth.AddDays(-1);

                // The difference is moved into −6..0 so the count goes backwards from the last
                // day. Example: the 30th is a Wednesday (3) and the rule asks for Friday (5): 2
                // becomes −5, giving day 25.
                var d = scheduleDay.WeekDay - lastDayOfMonth.DayOfWeek;
                if (d > 0)
                {
                    d -= 7;
                }

                normalDay = lastDayOfMonth.AddDays(d).Day;
            }

            return normalDay;
        }

        /// <summary>
        /// Month masks use bit (month − 1), so January is the lowest bit.
        /// </summary>
        internal static bool IsCurrentMonth(DateTime date, PmMonthEnum monthNumbers)
        {
            if (monthNumbers == PmMonthEnum.Undefined)
            {
                return false;
            }

            var flags = 1;
            flags <<= date.Month - 1;
            return (monthNumbers & (PmMonthEnum) flags) != 0;
        }

        /// <summary>
        /// Searches the months after currentMonth in the same year. If none is flagged, it wraps to
        /// January and checks up to and including currentMonth, setting nextYear. Example: current
        /// 11, mask February|November gives 2 with nextYear true. A mask holding only the current
        /// month returns that month for the next year.
        /// </summary>
        internal static int GetNextMonth(int currentMonth, PmMonthEnum monthNumbers, out bool nextYear)
        {
            nextYear = false;
            if (monthNumbers == PmMonthEnum.Undefined)
            {
                return 0;
            }

            var flags = 1 << (currentMonth - 1);

            for (var month = currentMonth + 1; month <= 12; month++)
            {
                flags <<= 1;
                if ((flags & (int) monthNumbers) != 0)
                {
                    return month;
                }
            }

            // Check the next year
            nextYear = true;
            // Reaching this point means no later month this year matched. The result 0 is returned
            // with nextYear still true when no bit for months 1 to 12 is set.
            flags = 1;
            for (var month = 1; month <= currentMonth; month++)
            {
                if ((flags & (int) monthNumbers) != 0)
                {
                    return month;
                }

                flags <<= 1;
            }

            return 0;
        }

        /// <summary>
        /// Mirrors GetNextMonth in reverse. It checks earlier months this year, then wraps from
        /// December down to and including currentMonth and sets previousYear. Example: current 3,
        /// mask November gives 11 with previousYear true.
        /// </summary>
        internal static int GetPreviousMonth(int currentMonth, PmMonthEnum monthNumbers, out bool previousYear)
        {
            previousYear = false;
            if (monthNumbers == PmMonthEnum.Undefined)
            {
                return 0;
            }

            var flags = 1 << (currentMonth - 1);

            for (var month = currentMonth - 1; month >= 1; month--)
            {
                flags >>= 1;
                if ((flags & (int) monthNumbers) != 0)
                {
                    return month;
                }
            }

            // Check the previous year
            previousYear = true;
            flags = 1 << (12 - 1);
            for (var month = 12; month >= currentMonth; month--)
            {
                if ((flags & (int) monthNumbers) != 0)
                {
                    return month;
                }

                flags >>= 1;
            }

            return 0;
        }
    }
}
