/*
 * Assigns object categories to history records: creation categories come from the record, update
 * categories from the record path and the update.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Determines record categories. 
/// </summary>
public interface IRecordCategorizer
{
    Task<IEnumerable<objectCategory>> GetCreationCategoriesAsync(GraphObject record);
    Task<IEnumerable<objectCategory>> GetUpdateCategoriesAsync(IRequestPath recordPath, GraphObject update);
}
