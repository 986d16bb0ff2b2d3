using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Builds the ISchema wrapper over a given IEdmModel, which keeps model creation separate from
/// schema lookups.
/// </summary>
public interface ISchemaFactory
{
    /// <summary>
    /// Gets an <see cref="ISchema"/> instance corresponding the given <see cref="IEdmModel"/>.
    /// </summary>
    /// <param name="model">The model.</param>
    ISchema Create(IEdmModel model);
}
