using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Serialization;
using Flurl.Http;
using Flurl.Http.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Provider.Extensions;
/// <summary>
/// Extention class for IApplicationBuilder
/// </summary>
public static class ApplicationBuilderExtension
{
    /// <summary>
    /// Use serialization services of Cyverex.ServiceManager
    /// </summary>
    /// <param name="builder"></param>
    /// <returns></returns>
    public static IApplicationBuilder UseSerializationServices(this IApplicationBuilder builder)
    {
        // Delegates to the IServiceProvider overload so both startup paths apply the same global
        // settings.
        builder.ApplicationServices.UseSerializationServices();
        return builder;
    }

    /// <summary>
    /// Use serialization services of Cyverex.ServiceManager
    /// </summary>
    /// <param name="provider"></param>
    /// <returns></returns>
    public static IServiceProvider UseSerializationServices(this IServiceProvider provider)
    {
        //set json converters
        foreach (var converter in provider.GetServices<JsonConverter>().ToList())
            JsonConvert.DefaultSettings().Converters.Add(converter);

        //set flurl serializer
        var serializer = provider.GetService<IJsonSerializer>();
        // Replaces the process-wide Flurl serializer, so every Flurl call from then on uses the
        // registered IJsonSerializer. Run once, after the container is built.
        FlurlHttp.GlobalSettings.JsonSerializer = new FlurlSerializer(serializer);

        return provider;
    }
}
