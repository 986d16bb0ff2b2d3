/*
 * Hourly part of a schedule, with an hour count and a minute count.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class hourlySchedule
    {
        public int EveryHourCount { get; set; }
        public int EveryMinuteCount { get; set; }
    }
}
