using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.Backup.Options;
using Cyverex.Agent.Backup.VHD;
using Cyverex.Agent.VSS;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.Backup
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Registers the backup services: the VSS snapshot, the virtual disk the backup is written to
        /// and the Active Directory metadata read with it. Transient, since each backup or opened
        /// backup takes its own instance through IFactory.
        /// </summary>
        public static IServiceCollection AddBackupServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<BackupConfig>(configuration.GetSection(nameof(BackupConfig)));

            return services
                .AddTransient<IVssService, VssService>()
                .AddTransient<IVhdService, VhdService>()
                .AddTransient<IADMetadataService, ADMetadataService>()
                .AddTransient<IVssBackupCreator, VssBackupCreator>();
        }
    }
}
