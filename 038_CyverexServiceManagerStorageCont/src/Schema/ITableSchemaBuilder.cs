using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts.Schema;

/// <summary>
/// Responsible to register entities required for provider
/// </summary>
public interface ITableSchemaBuilder
{
    /// <summary>
    /// Registers the entities.
    /// </summary>
    /// <param name="registry">The registry.</param>
    public void RegisterTables(IEntitySchemaRegistry registry)
    {
    }

    /// <summary>
    /// Registers the entities.
    /// </summary>
    /// <param name="registry">The registry.</param>
    public Task RegisterTablesAsync(IEntitySchemaRegistry registry)
    {
        // Both registration methods default to doing nothing, so an implementer overrides only the
        // synchronous or the asynchronous form it needs.
        return Task.CompletedTask;
    }
}
