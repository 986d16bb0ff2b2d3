/*
 * Adds a threats counter name and an asynchronous update call to timeline statistics over alert
 * timeline items.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts
{
    public interface IThreatStatsService : ITimelineStatsService<alertTimeLineItem>
    {
        string ThreatsCounterName { get; }
        Task UpdateAsync();
    }
}
