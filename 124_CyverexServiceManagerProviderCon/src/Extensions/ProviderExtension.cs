/*
 * Registers provider implementations as dependency-injection singletons, so they can be resolved
 * through IGraphProvider or ISingletonProvider. Several providers can be registered against the
 * same interface and resolved together as an enumerable.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions;

public static class ProviderExtension
{
    ///<summary>
    ///Registers a new resource provider.
    ///</summary>
    public static IServiceCollection RegisterProvider<TImplementation>(this IServiceCollection services)
        where TImplementation : class, IGraphProvider
    {
        return services.AddSingleton<IGraphProvider, TImplementation>();
    }

    ///<summary>
    ///Registers a new resource provider.
    ///</summary>
    public static IServiceCollection RegisterProvider<TService, TImplementation>(this IServiceCollection services)
        where TService : class, IGraphProvider
        where TImplementation : class, TService
    {
        // Without this shortcut, the factory below would resolve IGraphProvider, and the last
        // registration for that service would be the factory itself.
        if (typeof(TService) == typeof(IGraphProvider))
            return RegisterProvider<TImplementation>(services);

        services.AddSingleton<TService, TImplementation>();
        // Resolving through TService means both service types return one shared instance instead
        // of two separate singletons. TService is registered on the previous line, so GetService
        // finds it.
        return services.AddSingleton<IGraphProvider>(sp => (IGraphProvider)sp.GetService<TService>()!);
    }

    ///<summary>
    ///Registers a new shared singleton provider.
    ///</summary>
    public static IServiceCollection RegisterSingletonProvider<TImplementation>(this IServiceCollection services)
        where TImplementation : class, ISingletonProvider
    {
        return services.AddSingleton<ISingletonProvider, TImplementation>();
    }
}
