/*
 * Registers this library's shared services in the dependency-injection container and sets up
 * ASP.NET Core data protection with its keys kept on disk. AddCommonServices is the main entry
 * point. It first calls AddInjectionServices, which a web host can also reach on its own through
 * ConfigureInjectionServices. It then adds the concrete services and finally runs the private
 * data-protection setup. Every method returns the same collection or builder, so the calls can be
 * chained.
 */
using Cyverex.ServiceManager.Common.Compression;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Common.Dependency;
using Cyverex.ServiceManager.Common.Encryption;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

namespace Cyverex.ServiceManager.Common.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddCommonServices(this IServiceCollection services, IConfiguration configuration)
        {
            // Most services are singletons that live as long as the container; ITimeWatcher and
            // IStreamRangeReader are transient, so each resolution gets a new instance.
            return services
                        .AddInjectionServices()
                        .AddTransient<ITimeWatcher, TimeWatcher>()
                        .AddSingleton<IDataEncryption, DataEncryption>()
                        .AddSingleton<IFileSystemService, FileSystemService>()
                        .AddSingleton<INamedLocker, NamedLocker>()
                        .AddSingleton<IRuntimeTypes, RuntimeTypes>()
                        .AddSingleton<ITimeService, TimeService>()
                        .AddSingleton<ILockedTaskRunnerFactory, LockedTaskRunnerFactory>()
                        .AddTransient<IStreamRangeReader, StreamRangeReader>()
                        .AddSingleton<IEncryptedPropertyContractResolver, EncryptedPropertyContractResolver>()
                        .AddSingleton<ICompressionService, CompressionService>()
                        .ConfigureDataProtection();
        }

        public static IWebHostBuilder ConfigureInjectionServices(this IWebHostBuilder hostBuilder)
        {
            return hostBuilder.ConfigureServices((ctx, services) =>
            {
                services.AddInjectionServices();
            });
        }

        public static IServiceCollection AddInjectionServices(this IServiceCollection services)
        {
            services.AddTransient(typeof(IFactory<>), typeof(Factory<>));
            // The collection registers itself as a singleton instance, so services resolved later
            // can inspect the registrations made at startup.
            services.AddSingleton<IServiceCollection>(services);
            services.AddSingleton<IServiceNameLookup, ServiceNameLookup>();
            services.AddSingleton<IServiceLookup, ServiceLookup>();
            return services;
        }

        private static IServiceCollection ConfigureDataProtection(this IServiceCollection services)
        {
            // The keys folder is resolved against the process's current working directory, not the
            // assembly folder, so starting the process from another directory points data
            // protection at a different key set.
            var localKeysPath = Path.Combine(Directory.GetCurrentDirectory(), "keys");

            DirectoryInfo? keysDir = null;
            if (!Directory.Exists(localKeysPath))
            {
                keysDir = Directory.CreateDirectory(localKeysPath);
            }
            else
            {
                keysDir = new DirectoryInfo(localKeysPath);
            }

            // Data protection isolates payloads by application name, so apps that share this name
            // and key folder can unprotect each other's data.
            services.AddDataProtection().PersistKeysToFileSystem(keysDir)
                .SetApplicationName("ServiceManager");

            return services;
        }
    }
}
