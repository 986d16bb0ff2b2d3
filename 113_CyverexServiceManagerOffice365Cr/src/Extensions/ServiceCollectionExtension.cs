/*
 * Registers the Graph crawler as one shared instance per service provider and returns the same
 * collection so calls can be chained.
 */
using Cyverex.ServiceManager.Office365.Crawler.Contracts.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Office365.Crawler.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddCrawlerServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IMsGraphCrawler, MsGraphCrawler>();

        return services;
    }
}
