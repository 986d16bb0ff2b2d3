/*
 * Registers the provider's implementations with the dependency injection container. All but one
 * are singletons, so one instance is shared for the container's lifetime. ITemplateLoader is
 * transient and is built anew on each resolve. Both JsonConverter entries go under the same
 * service type. Resolving the JsonConverter collection yields both, and UseSerializationServices
 * adds them to Json.NET's default settings.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Query;
using Cyverex.ServiceManager.Provider.Reader;
using Cyverex.ServiceManager.Provider.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Provider.Extensions;

/// <summary>
/// Contains extension method for the <see cref="IServiceCollection"/> interface using this provider assembly
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// Add the provider components to the service collection
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection AddProviderServices(this IServiceCollection services)
    {
        // These are plain Add calls, not TryAdd, so calling this method twice registers everything
        // twice. A single resolve then returns the last entry, while GetServices returns
        // duplicates, for example each JsonConverter twice. Serialization.JsonSerializer is
        // written out in full because Newtonsoft.Json also has a JsonSerializer type.
        return services
            .AddSingleton<IRequestDispatcher, RequestDispatcher>()
            .AddSingleton<IRequestProxy, RequestProxy>()
            .AddSingleton<IQueryFactory, QueryFactory>()
            .AddSingleton<IRequestFactory, RequestFactory>()
            .AddSingleton<IRequestService, RequestService>()
            .AddSingleton<IExternalRequestService, ExternalRequestService>()
            .AddSingleton<IApiEntityConverter, EntityConverter>()
            .AddSingleton<IChunkReader, ChunkReader>()
            .AddSingleton<IJsonSerializer, Serialization.JsonSerializer>()
            .AddSingleton<IJsonGraphConverter, JsonGraphConverter>()
            .AddSingleton<IGraphSerializer, GraphSerializer>()
            .AddSingleton<IReaderFactory, ReaderFactory>()
            .AddSingleton<JsonConverter, AbstractGraphConverter>()
            .AddSingleton<JsonConverter, TimeOfDayConverter>()
            .AddSingleton<IQueryBinder, QueryBinder>()
            .AddTransient<ITemplateLoader, TemplateLoader>()
            .AddSingleton<IModelHelper, ModelHelper>()
            .AddSingleton<IAuthorizationPolicy, AuthorizationPolicy>()
            .AddSingleton<IRuntimeQuery, RuntimeQuery>()
            .AddSingleton<IEntityTranslator, EntityTranslator>();
    }
}
