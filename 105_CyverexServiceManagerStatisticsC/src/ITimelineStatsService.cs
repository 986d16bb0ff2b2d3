/*
 * Generic contract over timeLineStatsItem subtypes that returns timeline statistics, either daily
 * over a given number of days in a time zone or for the last hour.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts
{
    public interface ITimelineStatsService<T> where T : timeLineStatsItem
    {
        Task<IEnumerable<T>> GetDailyStatsAsync(int days, string timeZone);

        Task<IEnumerable<T>> GetLastHourStatsAsync();
    }
}
