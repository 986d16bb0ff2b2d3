/*
 * Keeps a replaceable AdSchema value next to an injected runtime schema, exposing the first
 * through AdSchema and the second's model through GetModel.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using EnsureThat;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory;

internal sealed class AdProviderSchema : IAdProviderSchema, IAdSchemaHolder
{
    /// <summary>
    /// Reads before the first SetAdSchema call see AdSchema.Empty.
    /// </summary>
    private AdSchema adSchema = AdSchema.Empty;
    private readonly ISchema runtimeSchema;

    public AdProviderSchema(ISchema runtimeSchema)
    {
        this.runtimeSchema = runtimeSchema;
    }

    public void SetAdSchema(AdSchema adSchema)
    {
        // Null throws an ArgumentNullException before assignment, so the previous schema stays in
        // place.
        EnsureArg.IsNotNull(adSchema, nameof(adSchema));
        this.adSchema = adSchema;
    }

    public AdSchema AdSchema => adSchema;

    // The AD types are merged into the service's runtime model (EdmModelBuilder.Merge).
    public IEdmModel GetModel() => runtimeSchema.Model;
}
