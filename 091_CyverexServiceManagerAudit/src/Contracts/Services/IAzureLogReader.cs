/*
 * Reads Azure logs for a tenant from an optional start time and chosen sources into a consumer,
 * and checks whether the tenant is accessible and available.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    public interface IAzureLogReader
    {
        Task<int> GetLogsAsync(GraphObject tenant, IEventConsumer consumer, System.DateTime? fromTime, IEnumerable<string> sources);
        Task<bool> IsAccessibleAsync(GraphObject tenant);
        Task CheckAvailabilityAsync(GraphObject tenant);
    }
}
