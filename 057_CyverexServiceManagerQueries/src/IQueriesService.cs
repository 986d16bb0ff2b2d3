/*
 * Declares the asynchronous contract for saved queries: turning a query object into a filter
 * string, fetching queries by type or id, and validating them.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries
{
    public interface IQueriesService
    {
        Task<string> BuildFilterAsync(GraphObject query);
        Task<List<GraphObject>> GetQueriesAsync(string type);
        Task<GraphObject?> GetQueryAsync(string id);

        Task ValidateAdvancedFilterAsync(string filter, string targetType);
        Task ValidateQueryAsync(GraphObject query);
    }
}
