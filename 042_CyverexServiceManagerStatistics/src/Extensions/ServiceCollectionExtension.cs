using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Statistics.Jobs;
using Cyverex.ServiceManager.Statistics.Policies;
using Cyverex.ServiceManager.Statistics.Providers;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Policy.Contracts;

namespace Cyverex.ServiceManager.Statistics.Extensions
{
   /// <summary>
   /// Collection of extensions to add declared services to define statistics module.
   /// </summary>
   public static class ServiceCollectionExtension
   {
      /// <summary>
      /// Add declared service statistics services and policies.
      /// </summary>
      /// <param name="services">The service collection.</param>
      /// <returns>Instance of the same service collection, which referenced as <paramref name="services"/>.</returns>
      public static IServiceCollection AddStatisticsServices(this IServiceCollection services)
      {
         // Returns the same collection so calls can be chained. Init-task registrations expose one
         // instance under both interfaces.
         return services
            // [transient, init task]
            .AddTransient<IStorageInitializer, StatsStorageInitializer>()

            // [transient]
            .AddTransients<ISchemaBuilder, ITableSchemaBuilder, StatsSchemaBuilder>()

            // [singleton]
            .AddSingleton<IStatsAggregationService, StatsAggregationService>()

            // [singleton, init task, job-action]
            .AddJobAction<AggregationRuleAction>()
            .AddJobAction<LicenseCounterAction>()
            .AddJobAction<ProtectedObjectsCounterAction>()

            // [singelton, init task]
            .AddSingletons<IChangeStatsService, IInitializationTask, ChangeStatsService>()   // Change stats services
            .AddSingletons<IThreatStatsService, IInitializationTask, ThreatStatsService>()   // Threat stats services
            .AddSingletons<IThreatStatsService, IInitializationTask, ThreatAlertStatsService>()   // Threat alert stats services

            // [singleton and hosted-service]   Change states monitor
            .AddSingleton<ChangeStatsMonitor>()
            .AddSingleton<IChangeStatesMonitor>(sp => sp.GetRequiredService<ChangeStatsMonitor>())
            .AddHostedService(sp => sp.GetRequiredService<ChangeStatsMonitor>())

            // [singleton]  Statistics service
            .AddSingletons<IStatisticsService, IInitializationTask, StatisticsService>()

            // [singleton]  Perf counter services
            .AddSingleton<IPerfCounterService, PerfCounterService>()
            .AddSingletons<IPerfCounterSettingsService, IInitializationTask, PerfCounterSettingsService>()

            // [singleton]  Execution records counter service
            .AddSingleton<IExecutionRecordCountersService, ExecutionRecordCountersService>()

            // Add policy services
            .AddPolicy<TimelineStatsPolicy>()
            .AddPolicy<ChangeStatsNotificationPolicy>()
            .AddPolicy<StatsCounterPolicy>()
            .AddPolicy<PerfCountersPolicy>()

            .RegisterSingletonProvider<StatsSingletonProvider>();
      }
   }
}
