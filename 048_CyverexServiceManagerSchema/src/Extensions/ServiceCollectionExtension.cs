/*
 * Registers the schema subsystem with dependency injection: the schema and its model, the term
 * store, loader, comparer, builders, annotation services, caches, a singleton provider for the
 * schema root, seven policies and a storage backend. Most services are singletons, while storage
 * initializers, table and link builders, annotation processors, code-first annotations and the
 * general schema builder are transient. Several implementations go through AddSingletons paired
 * with ISchemaCache as a second interface. The inMemory flag chooses between in-memory and
 * database schema storage.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Providers;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using IEdmModel = Microsoft.OData.Edm.IEdmModel;

namespace Cyverex.ServiceManager.Schema.Extensions;

public static class ServiceCollectionExtension
{
    /// <summary>
    /// Returns the same collection, so the call can be chained with other registrations.
    /// </summary>
    public static IServiceCollection AddSchemaServices(this IServiceCollection services, bool inMemory = false)
    {
        services.AddSingleton<ITermStore, Vocabularies.TermStore>();
        services.AddSingleton<ISchema, Schema>();
        services.AddSingleton<ISchemaFactory, SchemaFactory>();

        services.AddSingleton<ISchemaTemplateService, SchemaTemplateService>();

        services.AddSingleton<IModelBuilder, ModelBuilder>();
        services.AddSingleton<IExternalAnnotations, ExternalAnnotations>();

        // The factory runs once, on first resolution, so consumers of IEdmModel keep the Model
        // instance that ISchema exposed at that moment even if the property later returns a
        // different one.
        services.AddSingleton<IEdmModel>(sp => sp.GetService<ISchema>()!.Model);

        services.AddSingleton<ISchemaLoader, SchemaLoader>();

        services.AddSingleton<ISchemaComparer, SchemaComparer>();

        services.AddSingletons<ILinkLookupService, ISchemaCache, LinkLookupService>();
        services.AddSingletons<IQueryAnnotations, ISchemaCache, QueryAnnotations>();

        // Transient registrations hand out a new instance on every resolution, unlike the
        // singletons above, which share one instance per container.
        services.AddTransient<IStorageInitializer, SchemaStorageInitializer>();
        services.AddTransient<ITableSchemaBuilder, TableSchemaBuilder>();
        services.AddTransient<ILinkDefintionBuilder, SchemaLinkDefintionBuilder>();

        services.AddSingleton<ISchemaService, SchemaService>();
        services.AddSingletons<IAnnotationService, IEffectiveAnnotationService, EffectiveAnnotationService>();

        services.AddSingleton<ISchemaElementConverter, SchemaElementConverter>();
        services.AddSingleton<IPersistentSchema, PersistentSchema>();
        services.AddSingleton<ISchemaIdGenerator, SchemaIdGenerator>();
        services.AddSingleton<IAnnotationHelper, AnnotationHelper>();
        services.AddSingletons<IDisplayTypes, ISchemaCache, DisplayTypes>();

        services.AddTransient<IAnnotationProcessor, AnnotationProcessor>();
        services.AddSingleton<ISchemaElementBuilder, SchemaElementBuilder>();
        services.AddSingleton<IAnnotationCollector, AnnotationCollector>();
        services.AddTransient<ICodeFirstAnnotations, CodeFirstAnnotations>();

        services.AddTransient<ISchemaBuilder, GeneralSchemaBuilder>();

        services.AddSingletons<IAnnotationLookup, ISchemaCache, AnnotationLookup>();
        services.AddSingletons<IDisplayNameAnnotationsCache, ISchemaCache, DisplayNameAnnotationsCache>();

        // Registers SchemaRootProvider through the provider contracts' extension, which exposes
        // the schema root entity.
        services.RegisterSingletonProvider<SchemaRootProvider>();

        // Policies
        services.AddPolicy<SchemaTypePolicy>()
            .AddPolicy<DisplayTypePolicy>()
            .AddPolicy<EffectiveNavigationPropertiesPolicy>()
            .AddPolicy<EffectiveAnnotationsPolicy>()
            .AddPolicy<SchemaCachePolicy>()
            .AddPolicy<SchemaUpdatePolicy>()
            .AddPolicy<SchemaTemplatePolicy>();

        // With the default false, database-backed storage is registered; passing true switches to
        // in-memory storage.
        if (inMemory)
        {
            services.AddSingleton<ISchemaStorage, InMemorySchemaStorage>();
        }
        else
        {
            services.AddSingleton<ISchemaStorage, DatabaseSchemaStorage>();
        }
                        
        return services;
    }
}
