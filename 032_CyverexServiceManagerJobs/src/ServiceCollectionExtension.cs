using Cyverex.ServiceManager.Backup.Policies;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Policies;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Hangfire;
using Hangfire.MemoryStorage;
using Hangfire.SqlServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Jobs
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// The job engine: settings from the "JobSettings" section (the section JobSettingsService
        /// writes back), Hangfire on memory storage or, when UseMemoryStorage is off, on the
        /// service database through HangfireDbFactory, the job manager and executor, and the job
        /// schema, storage and policies. UseJobServices starts the Hangfire server.
        /// </summary>
        public static IServiceCollection AddJobServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<JobManagerSettings>(configuration.GetSection("JobSettings"));

            services.AddHangfire((sp, config) =>
            {
                var settings = sp.GetRequiredService<IOptions<JobManagerSettings>>().Value;
                config.UseLogProvider(new HangfireLogProvider())
                      .UseFilter(new ExpirationFilter());

                if (settings.UseMemoryStorage)
                {
                    config.UseMemoryStorage(new MemoryStorageOptions { JobExpirationCheckInterval = settings.ExpirationCheckInterval });
                }
                else
                {
                    var dbFactory = sp.GetRequiredService<HangfireDbFactory>();
                    config.UseSqlServerStorage(() => dbFactory.Open(), new SqlServerStorageOptions { JobExpirationCheckInterval = settings.ExpirationCheckInterval });
                }
            });

            return services
                .AddSingleton<HangfireDbFactory>()
                .AddSingleton<IJobDataService, JobDataService>()
                .AddSingleton<IJobMonitoring, JobMonitoring>()
                .AddSingleton<IJobArguments, JobArguments>()
                .AddSingleton<IBackgroundJobs, BackgroundJobs>()
                .AddSingleton<IRecurringJobs, RecurringJobs>()
                .AddSingleton<IScheduleConverter, ScheduleConverter>()
                .AddSingleton<IJobManagerFactory, JobManagerFactory>()
                .AddTransient<IJobManager, JobManager>()
                .AddTransient<JobExecutor>()
                .AddTransient<IActionsWorkflow, ActionsWorkflow>()
                .AddTransient<IActionRunner, ActionRunner>()
                .AddTransient<IActionArguments, ActionArguments>()
                .AddSingleton<IJobTraits, DefaultJobTraits>()
                .AddSingleton<IJobTraitsImpl<job, jobRecord, actionRecord>, JobTraitsImpl<job, jobRecord, actionRecord>>()
                .AddSingleton<IJobNotificationService, JobNotificationService>()
                .AddSingleton<IJobExecStatsService, JobExecStatsService>()
                .AddSingleton<JobSettingsService>()
                .AddSingleton<IJobSettingsService>(sp => sp.GetRequiredService<JobSettingsService>())
                .AddTransient<IInitializationTask>(sp => sp.GetRequiredService<JobSettingsService>())
                .AddSingleton<JobInitializationService>()
                .AddSingleton<IJobInitializationService>(sp => sp.GetRequiredService<JobInitializationService>())
                .AddTransient<IInitializationTask>(sp => sp.GetRequiredService<JobInitializationService>())
                .AddSingleton<IJobServices, JobServices>()
                .AddSingleton<IJobContextService, JobContextService>()
                .AddSingleton<IJobWorkflowService, JobWorkflowService>()
                .AddTransient<IPropertyValidator, PropertyValidator>()
                .AddTransient<ISchemaBuilder, JobsSchemaBuilder>()
                .AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
                .AddTransient<IStorageInitializer, JobStorageInitializer>()
                .AddTransient<ILinkDefintionBuilder, JobLinkDefintionBuilder>()
                .AddTransient<IContractUpgrader, JobsUpgrader>()
                .AddPolicy<JobPolicy>()
                .AddPolicy<JobManagerPolicy>()
                .AddPolicy<JobManagerSettingsPolicy>()
                .AddPolicy<JobCleanupPolicy>()
                .AddPolicy<JobNotificationPolicy>()
                .AddPolicy<JobAlertingPolicy>()
                .AddPolicy<JobPathPolicy>()
                .AddPolicy<FailureMessagesPolicy>();
        }
    }
}
