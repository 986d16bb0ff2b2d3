using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Caches instances of implementations of ISchema
/// </summary>
public interface ISchemaCache
{
    /// <summary>
    /// Resets this instance of ISchema
    /// </summary>
    Task ResetAsync();
}
