namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Loads type information and bootstraps the schema
/// </summary>
public interface ISchemaLoader
{
    /// <summary>
    /// Synchronous, so any type loading it does will block the calling thread.
    /// </summary>
    void Load();
}
