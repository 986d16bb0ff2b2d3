using Cyverex.Agent.ForestRecovery.Common;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Security.Native;
using Cyverex.Agent.ForestRecovery.Services;
using Cyverex.Agent.ForestRecovery.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Extensions
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Binds the agent's option classes to the configuration sections of the same name.
        /// </summary>
        public static IServiceCollection AddConfigOptions(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<WorkerConfig>(configuration.GetSection(nameof(WorkerConfig)));
            services.Configure<RestoreConfig>(configuration.GetSection(nameof(RestoreConfig)));
            services.Configure<LdapConfig>(configuration.GetSection(nameof(LdapConfig)));
            services.Configure<PSConfig>(configuration.GetSection(nameof(PSConfig)));
            return services;
        }

        /// <summary>
        /// Registers the services the restore actions use: ntdsutil, the service control manager,
        /// the registry, SYSVOL replication and domain controller discovery.
        /// </summary>
        public static IServiceCollection AddRestoreServices(this IServiceCollection services, IConfiguration configuration)
        {
            return services
                .AddTransient<ICommandLineExecutor, CommandLineExecutor>()
                .AddTransient<INtdsUtilService, NtdsUtilService>()
                .AddTransient<IScmUtilService, ScmUtilService>()
                .AddSingleton<IRegistry, HumbleRegistry>()
                .AddTransient<IRegistryService, RegistryService>()
                .AddTransient<ILdapService, LdapService>()
                .AddTransient<IWUService, WUService>()
                .AddTransient<IFileReplicationService, FileReplicationService>()
                .AddTransient<IDcDiscoverService, DcDiscoverService>();
        }

        /// <summary>
        /// Registers the wrappers of the Windows security APIs (NetApi32, LSA, account passwords).
        /// </summary>
        public static IServiceCollection AddNativeApiServices(this IServiceCollection services, IConfiguration configuration)
        {
            return services
                .AddSingleton<INetApi32, NetApi32>()
                .AddSingleton<ISecurNativeApi, SecurNativeApi>()
                .AddSingleton<ISecurService, SecurService>();
        }
    }
}
