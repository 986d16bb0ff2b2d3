/*
 * Contracts for rule scheduling and the base rule shape. A schedule carries a type, a start time
 * and hourly, daily, weekly and monthly parts, and a monthly part selects months as bits.
 * baseRuleType gathers name, state, categories, schedule, labels, audit data and run and error
 * counts, which automation rules inherit.
 */
using System;
using System.Collections.Generic;
using Cyverex.Api.OData.Admin.Contracts.Extensions;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Each month is one bit, from january at bit 0 through december at bit 11, so all = 0xFFF sets
    /// all twelve and january | march = 0x5.
    /// </summary>
    [Flags]
    public enum scheduleMonthType
    {
        undefined   = 0x00,
        january     = 0x01,
        february    = 0x02,
        march       = 0x04,
        april       = 0x08,
        may         = 0x10,
        june        = 0x20,
        july        = 0x40,
        august      = 0x80,
        september   = 0x100,
        october     = 0x200,
        november    = 0x400,
        december    = 0x800,
        all         = 0xFFF
    }
    public enum scheduleMonthDayType
    {
        /// <summary>
        /// undefined is the zero value and so the default for a day type that is never set.
        /// </summary>
        undefined,
        number,
        weekDay
    }
    public class monthlySchedule
    {

        public scheduleMonthType MonthNumbers { get; set; }
        public monthlyDaysSchedule Days { get;set; }
    }
    public class nameValuePair
    {
        public string Name { get; set; }
        public string Value { get; set; }

    }
    public class baseRuleType : entity
    {
        public bool Enabled { get; set; }
        public bool EnabledInFreeWareMode { get; set; }
        public IEnumerable<nameValuePair> Categories { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public schedule Schedule { get; set; }
        public List<string> Labels { get; set; }
        /// <summary>
        /// Folder is kept as the first entry of Labels rather than in its own field. The setter's
        /// null-conditional skips SetFirst when Labels is null, so the assignment is then lost,
        /// while the getter has no such guard.
        /// </summary>
        public string Folder
        {
            get => Labels.GetFirst();
            set => Labels?.SetFirst(value, StringComparer.OrdinalIgnoreCase);
        }
        public string ExtensionId { get; set; }

        public string TemplateId { get; set; }
        public string TemplateName { get; set; }
        public actorInfo CreatedBy { get; set; }
        public actorInfo UpdatedBy { get; set; }
        public DateTimeOffset WhenCreated { get; set; }
        public DateTimeOffset WhenUpdated { get; set; }
        /// <summary>
        /// Number of runs
        /// </summary>
        public long? ExecutionsTotal { get; set; }

        /// <summary>
        /// Number of runs in last 30 days
        /// </summary>
        public long? ExecutionsLast30d { get; set; }
        /// <summary>
        /// Number of errors
        /// </summary>
        public long? ErrorsTotal { get; set; }
        /// <summary>
        /// Number of errors in last 30 days
        /// </summary>
        public long? ErrorsLast30d { get; set; }
        public List<string> FormIDs { get; set; }
    }
    public enum scheduleType
    {
        /// <summary>
        /// disabled is the zero value, so an unset ScheduleType reads as disabled; this is apart
        /// from the Disabled bool.
        /// </summary>
        disabled,
        hourly,
        daily,
        weekly,
        monthly,
        onetime
    }

    public class schedule
    {
        public bool Disabled { get; set; }
        public scheduleType ScheduleType { get; set; }
        public DateTime StartDateTime { get; set; }
        public hourlySchedule Hourly { get; set; }
        public dailySchedule Daily { get; set; }
        public weeklySchedule Weekly { get; set; }
        public monthlySchedule Monthly { get; set; }
    }
}
