using System.Collections.Generic;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema;

/// <summary>
/// Keeps the stored schema in step with the runtime schema.
/// </summary>
public interface IPersistentSchema
{
    /// <summary>
    /// Updates the stored schema as a whole, where UpdateEntityAsync updates a single entity type.
    /// </summary>
    Task UpdateAsync(ISchema runtimeSchema);

    /// <summary>
    /// Update a single structure
    /// </summary>
    Task UpdateEntityAsync(ISchema runtimeSchema, IEdmEntityType entityType);

    /// <summary>
    /// Save the schema annotations to storage
    /// </summary>
    Task SaveAnnotationsAsync(ISchema runtimeSchema, bool deletePrevious);
    
    /// <summary>
    /// Find the effective annotations on entities
    /// </summary>
    Task<IEnumerable<schemaAnnotation>> BuildEffectiveAnnotationsAsync(ISchema runtimeSchema);
}
