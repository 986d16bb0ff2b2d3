/*
 * Applies a search request to a given item sequence and checks a filter, reporting the result as a
 * FilterCheckResult. Apply returns nothing, so its outcome can only show through its arguments.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IRuntimeQuery
    {
        void Apply<T>(IEnumerable<T> sourceItems, SearchRequest request) where T : GraphObject;
        FilterCheckResult AnalyzeFilter(IQueryFilter filter);
    }
}
