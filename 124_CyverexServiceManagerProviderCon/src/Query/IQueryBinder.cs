/*
 * Applies IQueryOptions to a sequence and returns a sequence, either of GraphObject items or of
 * any reference type T.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public interface IQueryBinder
    {
        IEnumerable<GraphObject> ApplyToGraph(IEnumerable<GraphObject> entities, IQueryOptions queryOptions);
        IEnumerable<T> ApplyTo<T>(IEnumerable<T> entities, IQueryOptions queryOptions) where T : class;
    }
}
