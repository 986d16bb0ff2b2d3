/*
 * Daily part of a schedule, holding only an EveryDayCount integer.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class dailySchedule
    {
        public int EveryDayCount { get; set; }
    }
}
