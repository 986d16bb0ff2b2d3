/*
 * Registers the agent's shared services in a dependency injection container and sets process-wide
 * JSON defaults. AddCommonServices is the entry point. It first installs the global Newtonsoft
 * settings, then registers the PowerShell, configuration, environment, native, file-copy and
 * compression services. Last, it chains AddInjectionServices and AddEncryptionServices. The
 * encryption step touches the file system while services are still being registered, because it
 * creates a key folder under the current working directory.
 */
namespace Cyverex.Agent.ForestRecovery.Common.Extensions
{
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using Cyverex.Agent.ForestRecovery.Common.Contracts;
    using Cyverex.Agent.ForestRecovery.Common.Contracts.Configuration;
    using Cyverex.Agent.ForestRecovery.Common.Contracts.Native;
    using Cyverex.ServiceManager.Common.Compression;
    using Cyverex.ServiceManager.Common.Contracts.Compression;
    using Cyverex.ServiceManager.Common.Contracts.Dependency;
    using Cyverex.ServiceManager.Common.Contracts.Encryption;
    using Cyverex.ServiceManager.Common.Dependency;
    using Cyverex.ServiceManager.Common.Encryption;
    using log4net;
    using Microsoft.AspNetCore.DataProtection;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddCommonServices(this IServiceCollection services, IConfiguration configuration)
        {
            ConfigureJson(services);

            // Transient, so each consumer gets its own engine, since the engine keeps per-call
            // state such as collected errors and the operation context.
            services.AddTransient<IPowerShellEngine, PowerShellScriptEngine>();
            services.AddSingleton<IConfigurationFile, ConfigurationFile>();

            services.AddSingleton<ISystemEnvironment, SystemEnvironment>();
            services.AddSingleton<IKernel32Api, Native.Kernel32Api>();
            services.AddTransient<Cyverex.Agent.Contracts.IFileCopy, FileCopy>();

            services.AddSingleton<ICompressionService, CompressionService>();

            services.AddInjectionServices()
                .AddEncryptionServices(configuration);

            return services;
        }

        public static IServiceCollection AddInjectionServices(this IServiceCollection services)
        {
            // Open generic registration: a request for any IFactory<X> is served by a new
            // Factory<X>.
            services.AddTransient(typeof(IFactory<>), typeof(Factory<>));

            // The collection itself is registered so it can be resolved from the built provider;
            // because the same instance is stored, registrations added after this call are still
            // visible through it.
            return services
                .AddSingleton<IServiceCollection>(services)
                .AddSingleton<IServiceNameLookup, ServiceNameLookup>()
                .AddSingleton<IServiceLookup, ServiceLookup>();
        }

        public static IServiceCollection AddEncryptionServices(this IServiceCollection services,
            IConfiguration configuration)
        {
            // Resolved against the process's current working directory, not the executable's
            // folder, so the key location depends on how the agent is started.
            var keysPath = Path.Combine(Directory.GetCurrentDirectory(), "keys");
            DirectoryInfo? directory = null;
            if (!Directory.Exists(keysPath))
            {
                directory = Directory.CreateDirectory(keysPath);
            }
            else
            {
                directory = new DirectoryInfo(keysPath);
            }

            // Persisting keys to this folder lets protected data survive restarts; the application
            // name isolates the key ring, so only apps that use the same name can unprotect its
            // payloads.
            services.AddDataProtection()
                 .PersistKeysToFileSystem(directory)
                 .SetApplicationName("Cyverex.Agent.ForestRecovery"); ;


            services.AddSingleton<IDataEncryption, DataEncryption>();

            return services;
        }

        private static void ConfigureJson(IServiceCollection services)
        {
            // Global settings are used by all serialization where it's not easy or able to specify setttings
            JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
            jsonSettings.Converters = new List<JsonConverter> { new StringEnumConverter() };
            jsonSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            jsonSettings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
            jsonSettings.NullValueHandling = NullValueHandling.Ignore;
            jsonSettings.ContractResolver = new DefaultContractResolver();
            // Every serialization error is marked handled, so bad members are skipped silently
            // instead of throwing.
            jsonSettings.Error = (sender, args) => { args.ErrorContext.Handled = true; };
            // Affects every JsonConvert call that passes no settings of its own, such as the
            // progress logging in PowerShellScriptEngine; the default resolver keeps C# property
            // casing, unlike the camel-cased Serialization.JsonSerializer.
            Newtonsoft.Json.JsonConvert.DefaultSettings = () => jsonSettings;
            services.AddSingleton<IJsonSerializer, Serialization.JsonSerializer>();
        }
    }
}
