/*
 * Declares persistence of schema objects: structured types are read by full name, created, and
 * updated by id, and graph objects are added, removed or updated in batches under a path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Schema;

public interface ISchemaStorage
{
    Task<structuredType> GetTypeAsync(string fullName);
    Task<structuredType> CreateTypeAsync(structuredType type);
    Task UpdateTypeAsync(structuredType type, string id);
    /// <summary>
    /// filter and orderProperty default to null. T must derive from entity and have a parameterless
    /// constructor.
    /// </summary>
    Task<List<T>> GetAllAsync<T>(string path, string filter = null, string orderProperty = null) where T : entity, new();
    Task AddAsync(IEnumerable<GraphObject> added, string path);
    Task RemoveAsync(IEnumerable<GraphObject> removed, string path);
    Task UpdateAsync(IEnumerable<GraphObject> updated, string path);
}
