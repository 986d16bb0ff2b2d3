/*
 * Bulk insert and update of GraphObject entities in a table given by name. Inserts return
 * DynamicInsertResult values.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDynamicRepository
{
    Task<IEnumerable<Models.DynamicInsertResult>> CreateAsync(string tableName, IEnumerable<GraphObject> entities);

    Task UpdateAsync(string tableName, IEnumerable<GraphObject> entities);
}
