using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using EnsureThat;

namespace Cyverex.ServiceManager.ActiveDirectory;

internal sealed class AdProviderSchema : IAdProviderSchema, IAdSchemaHolder
{
    /// <summary>
    /// Starts as AdSchema.Empty so reading AdSchema before any SetAdSchema call never yields null.
    /// </summary>
    private AdSchema adSchema = AdSchema.Empty;

    public void SetAdSchema(AdSchema adSchema)
    {
        // Rejecting null keeps the non-null guarantee of AdSchema.
        EnsureArg.IsNotNull(adSchema, nameof(adSchema));
        this.adSchema = adSchema;
    }

    public AdSchema AdSchema => adSchema;
}
