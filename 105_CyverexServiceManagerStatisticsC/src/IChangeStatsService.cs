using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts
{
    /// <summary>
    /// Change timeline statistics built from change records and change-history alerts.
    /// </summary>
    public interface IChangeStatsService : ITimelineStatsService<changeTimeLineItem>
    {
        /// <summary>
        /// Counts newly created change records into the last-day statistics.
        /// </summary>
        Task UpdateAsync(IEnumerable<GraphObject> items);
    }
}
