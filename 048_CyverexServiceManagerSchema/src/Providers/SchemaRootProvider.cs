/*
 * Supplies one built-in schemaRoot entity under the provider name "schema", with a well-known id
 * and the database installation id as its managed system id.
 */
using Cyverex.ServiceManager.Configuration.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Schema.Providers;

public class SchemaRootProvider : BaseSingletonProvider
{
    private readonly ILog logger;

    public SchemaRootProvider(ILog logger,
        IDatabaseMetadata databaseMetadata) : base("schema", CreateInstance(databaseMetadata))
    {
        this.logger = logger;
    }

    /// <summary>
    /// Static because it runs inside the base-constructor call, before instance fields such as
    /// logger are assigned; the entity is built once, when the provider is constructed.
    /// </summary>
    private static singletonEntity CreateInstance(IDatabaseMetadata databaseMetadata)
    {
        return new schemaRoot
        {
            id = WellKnownId.SchemaRoot.ToString(),
            objectName = "schema",
            builtIn = true,
            objectType = "cyverex.graph.schemaRoot",
            managedSystemId = databaseMetadata.GetInstallationId()
        };
    }
}
