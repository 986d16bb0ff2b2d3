/*
 * Turns job schedule objects into cron strings and computes next run times.
 * ConvertGraphToLocalCronExpression casts a generic graph object to its schedule subtype by type
 * name, then hands it to the local-time conversion. Both public conversions share one private
 * method that takes converters for time-of-day and date-time values, so the same format rules
 * apply with or without local-time conversion. Custom expressions are validated with Cronos and
 * returned unchanged.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cronos;
using Hangfire;
using Microsoft.OData.Edm;
using log4net;

namespace Cyverex.ServiceManager.Jobs;

public class ScheduleConverter : IScheduleConverter
{
    private readonly ILog logger;
    private readonly ISchema schema;

    /// <summary>
    /// These type names are compared, ignoring case, with the graph object's type in
    /// ConvertGraphToLocalCronExpression.
    /// </summary>
    private readonly string oneTimeType = "cyverex.graph.oneTimeSchedule";
    private readonly string minutelyType = "cyverex.graph.minutelySchedule";
    private readonly string hourlyType = "cyverex.graph.hourlySchedule";
    private readonly string dailyType = "cyverex.graph.dailySchedule";
    private readonly string weeklyType = "cyverex.graph.weeklySchedule";
    private readonly string monthlyType = "cyverex.graph.monthlySchedule";
    private readonly string customType = "cyverex.graph.customSchedule";

    public ScheduleConverter(ILog logger, ISchema schema)
    {
        this.logger = logger;
        this.schema = schema;
    }

    public string ToLocalCronExpression(schedule schedule)
    {
        // Converts start times to local time before formatting, to match Hangfire's use of the
        // local time zone.
        return ToCronExpression(schedule, tod => tod.ToLocal(), time => time.ToLocalTime());
    }

    public string ToCronExpression(schedule schedule)
    {
        // Formats times as stored, with no time-zone conversion.
        return ToCronExpression(schedule, tod => tod, time => time);
    }

    public string ConvertGraphToLocalCronExpression(GraphObject schedule)
    {


        var objType = schedule.GetObjectType();
        schedule scd = null;

        if (objType.Equals(oneTimeType, StringComparison.OrdinalIgnoreCase))
        {
            scd = schedule.ToDerivedType<oneTimeSchedule>(schema);
        }
        else if (objType.Equals(minutelyType, StringComparison.OrdinalIgnoreCase))
        {
            scd = schedule.ToDerivedType<minutelySchedule>(schema);
        }
        else if (objType.Equals(hourlyType, StringComparison.OrdinalIgnoreCase))
        {
            scd = schedule.ToDerivedType<hourlySchedule>(schema);
        }
        else if (objType.Equals(dailyType, StringComparison.OrdinalIgnoreCase))
        {
            scd = schedule.ToDerivedType<dailySchedule>(schema);
        }
        else if (objType.Equals(weeklyType, StringComparison.OrdinalIgnoreCase))
        {
            scd = schedule.ToDerivedType<weeklySchedule>(schema);
        }
        else if (objType.Equals(monthlyType, StringComparison.OrdinalIgnoreCase))
        {
            scd = schedule.ToDerivedType<monthlySchedule>(schema);
        }
        else if (objType.Equals(customType, StringComparison.OrdinalIgnoreCase))
        {
            scd = schedule.ToDerivedType<customSchedule>(schema);
        }

        // An unrecognised type leaves scd null, which the private conversion turns into
        // Cron.Never().
        return ToLocalCronExpression(scd);
    }

   

    /// <summary>
    /// Tests the subtypes in a fixed order and returns at the first match. A schedule of any other
    /// subtype yields Cron.Never().
    /// </summary>
    private string ToCronExpression(schedule schedule, Func<TimeOfDay, TimeOfDay> todConverter, Func<DateTime, DateTime> timeConverter)
    {
        if (schedule is null)
            return Cron.Never();

        var type = schedule.GetObjectType();

        if (schedule is oneTimeSchedule once)
        {
            var time = timeConverter(once.startDateTime);

            // Example: a start of 5 March at 14:30 gives "30 14 5 3 *". The expression has no year
            // field.
            return $"{time.Minute} {time.Hour} {time.Day} {time.Month} *";
        }

        if (schedule is minutelySchedule minute)
        {
            return $"*/{minute.period} * * * *";
        }

        if (schedule is hourlySchedule hour)
        {
            return $"{hour.minute} */{hour.period} * * *";
        }

        if (schedule is dailySchedule day)
        {
            var time = todConverter(day.startTime);

            // Example: a start time of 08:00 and period 3 give "0 8 1/3 * *", which counts days
            // from the first of each month.
            return $"{time.Minutes} {time.Hours} 1/{day.period} * *";
        }

        if (schedule is weeklySchedule week)
        {
            // A weekly schedule needs at least one day. Null or empty days throw
            // InvalidScheduleException.
            if (week.days == null || !week.days.Any())
            {
                logger.Warn("days are missing");
                throw new InvalidScheduleException("days");
            }
            
            // Example: monday and friday at 09:15 give "15 9 * * MON,FRI".
            var days = string.Join(',', week.days.Select(item => WeekDayToCron(item)));
            var time = todConverter(week.startTime);
            
            return $"{time.Minutes} {time.Hours} * * {days}";
        }

        if (schedule is monthlySchedule month)
        {
            var time = todConverter(month.startTime);

            if (month.monthDay is fixedMonthDay fixedDay)
            {
                var dayNumber = fixedDay.day.ToString();

                return $"{time.Minutes} {time.Hours} {dayNumber} */{month.period} *";
            }
            else if (month.monthDay is floatingMonthDay floatingDay)
            {
                // The value last becomes an L suffix after the weekday. Any other value becomes
                // #n, where n is its enum number plus one. For example, enum value 1 with monday
                // gives MON#2.
                var number = floatingDay.number == monthDayNumber.last ? "L" : $"#{(int)floatingDay.number + 1}";

                return $"{time.Minutes} {time.Hours} * */{month.period} {WeekDayToCron(floatingDay.weekDay)}{number}";
            }
            else
            {
                // A monthly schedule with neither a fixed nor a floating month day is rejected.
                logger.Warn("Month day is missing");
                throw new InvalidScheduleException("days");
            }
        }

        if (schedule is customSchedule custom)
        {
            if (string.IsNullOrEmpty(custom.expression))
                throw new BadRequestException(Errors.Jobs_InvalidCronExpression);


            // Fields may be separated by spaces or tabs, and repeated separators are ignored when
            // counting.
            var tokens = custom.expression.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var format = CronFormat.Standard;

            // Six fields are read as a seconds-first format and five as standard. Any other count
            // fails before Cronos is called.
            if (tokens.Length == 6)
            {
                format = format | CronFormat.IncludeSeconds;
            }
            else if (tokens.Length != 5)
                throw new BadRequestException(Errors.Jobs_InvalidCronExpression);


            try
            {
                // This parse only validates. The result is discarded and the original expression
                // is returned, with no local-time conversion.
                CronExpression.Parse(custom.expression, format);

                logger.Debug("Cron expression validated: " + custom.expression);
            }
            catch (Exception x)
            {
                // The Cronos message is appended to the resource text, so the caller sees why the
                // expression was rejected.
                throw new BadRequestException(Errors.Jobs_InvalidCronExpression + " " + x.Message);
            }

            return custom?.expression;
        }

        return Cron.Never();
    }

    private static string WeekDayToCron(dayOfWeek day)
    {
        switch (day)
        {
            case dayOfWeek.sunday:
                return "SUN";
            case dayOfWeek.monday:
                return "MON";
            case dayOfWeek.tuesday:
                return "TUE";
            case dayOfWeek.wednesday:
                return "WED";
            case dayOfWeek.thursday:
                return "THU";
            case dayOfWeek.friday:
                return "FRI";
            case dayOfWeek.saturday:
                return "SAT";
            default:
                // Values outside the seven days map to an empty string.
                return string.Empty;
        }
    }

    public DateTime? GetNextOccurrence(string cron, DateTime? fromUtc = default)
    {
        var next = default(DateTime?);

        try 
        {
            // Parses in the default standard five-field format. A six-field custom expression
            // therefore throws here and is reported as BadRequestException.
            var expression = CronExpression.Parse(cron);

            // Without fromUtc the search starts at the current UTC time. A null result means no
            // next occurrence was found.
            next = expression.GetNextOccurrence(fromUtc ?? DateTime.UtcNow);
        }
        catch (Exception x)
        {
            throw new BadRequestException(Errors.Jobs_InvalidCronExpression + " " + x.Message);
        }

        return next;
    }

}
