using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

/// <summary>
/// Service to query objects from storage.
/// </summary>
public interface IQueryRequest
{
    /// <summary>
    /// Queries the storage asynchronously.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <returns></returns>
    Task<IEnumerable<IDictionary<string, object>>> QueryAsync(Query query);

    /// <summary>
    /// Queries the storage asynchronously, returning the first row.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <returns></returns>
    Task<IDictionary<string, object>> QuerySingleRowAsync(Query query);

    /// <summary>
    /// Queries the storage asynchronously, returning the first row.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <param name="scope">The scope to use.</param>
    /// <returns></returns>
    Task<IDictionary<string, object>> QuerySingleRowAsync(Query query, ITransactionScope scope);

    /// <summary>
    /// Executes the query against the storage.
    /// </summary>
    /// <typeparam name="T">The return type of query.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// /// <param name="timeout">The timeout to use.</param>
    /// <returns></returns>
    IEnumerable<T> Query<T>(Query query, int? timeout = null);
    /// <summary>
    /// Queries the database for type T.
    /// </summary>
    /// <typeparam name="T">The return type.</typeparam>
    /// <param name="query">The expression tree to query evaluate.</param>
    /// <param name="storage">The storage to use.</param>
    /// <param name="timeout">The timeout to use.</param>
    /// <returns></returns>
    Task<IEnumerable<T>> QueryAsync<T>(Query query, string storage = null, int? timeout = null);

    /// <summary>
    /// Queries a single object of type T.
    /// </summary>
    /// <typeparam name="T">The type of object to query.</typeparam>
    /// <param name="query">The query.</param>
    /// <param name="storage">The storage to use.</param>
    /// <param name="timeout">The timeout to use.</param>
    /// <returns>The query result.</returns>
    Task<T> QuerySingleAsync<T>(Query query, string storage = null, int? timeout = null);
}
