/*
 * Contract that builds SelectQuery objects from IQueryOptions. It covers lookup by id, search, and
 * navigation from a parent id through a property, plus count queries for search and navigation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IQueryBuilder
{
    Task<SelectQuery> BuildGetQueryAsync(object id, IQueryOptions options);

    Task<SelectQuery> BuildSearchQueryAsync(IQueryOptions options);

    Task<SelectQuery> BuildNavigationQueryAsync(IQueryOptions options, string parentId, string property);

    /// <summary>
    /// This overload takes an explicit entity schema and optional attribute names instead of query
    /// options.
    /// </summary>
    Task<SelectQuery> BuildGetQueryAsync(object id, IEntitySchema schema, IEnumerable<string> attrs = null);

    Task<SelectQuery> BuildCountQueryAsync(IQueryOptions options);

    Task<SelectQuery> BuildNavigationCountQueryAsync(IQueryOptions options, string parentId, string property);
}
