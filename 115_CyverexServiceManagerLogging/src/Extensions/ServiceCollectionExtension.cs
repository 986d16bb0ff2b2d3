/*
 * Registers the logging subsystem with dependency injection and builds a log4net logger from
 * configuration. AddLoggingServices registers each concrete service once as a singleton, then
 * points its interface and IInitializationTask registrations at that same instance. AddLog4Net
 * binds the LoggerSettings section, makes sure the named repository exists, and registers the
 * resulting ILog as a singleton.
 */
using Cyverex.ServiceManager.Logging.Models;
using Cyverex.ServiceManager.Logging.Policies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using log4net;
using log4net.Core;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Logging.Contracts.Settings;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Logging.Extensions
{
    public static class ServiceCollectionExtension
    {                
        public static IServiceCollection AddLoggingServices(this IServiceCollection services)
        {
            // The interface and initialization-task registrations use factories that resolve the
            // concrete singleton, so ILoggingService and the IInitializationTask entry share one
            // LoggingService instance. Transient here only means the lookup runs on each resolve;
            // the object returned is still that singleton.
            return services 
                .AddSingleton<ILoggerContext, LoggerContext>()
                .AddSingleton<IEventLog, EventLog>()
                .AddSingleton<IChangeEventLog, ChangeEventLog>()
                .AddSingleton<IAlertEventLog, AlertEventLog>()
                .AddSingleton<IConsoleLog, ConsoleLog>()
                .AddSingleton<LoggingService>()
                .AddSingleton<ILoggingService>(sp => sp.GetRequiredService<LoggingService>())
                //Initialization services
                .AddTransient<IInitializationTask>(sp => sp.GetRequiredService<LoggingService>())
                .AddSingleton<EventLogService>()
                .AddSingleton<IEventLogService>(sp => sp.GetRequiredService<EventLogService>())
                .AddTransient<IInitializationTask>(sp => sp.GetRequiredService<EventLogService>())
                .AddSingleton<MessageLogService>()
                .AddSingleton<IMessageLogService>(sp => sp.GetRequiredService<MessageLogService>())
                .AddTransient<IInitializationTask>(sp => sp.GetRequiredService<MessageLogService>())
                //cotracts external services
                .AddSingleton<ILogPackage, LogPackage>()
                .AddSingleton<IMessagesService, MessagesService>()
            //policies
                .AddPolicy<LoggingPolicy>()
                .AddPolicy<LoggingActionsPolicy>()
                .AddPolicy<EventLogSettingsPolicy>()
                .AddPolicy<MessagesSettingsPolicy>()
                .AddTransient<ISchemaBuilder, LoggingSchemaBuilder>()
            //additional
                .AddSingleton<ILoggingAlerts, LoggingAlerts>();
        }

        public static IServiceCollection AddLog4Net(this IServiceCollection services,
            IConfiguration configuration)
        {
            var section = configuration.GetSection("LoggerSettings");
            // Binding through Configure exposes the settings as options, while Get gives a direct
            // copy for use below; Get yields null when the section is absent.
            services.Configure<LoggerSettings>(section);
            var settings = section.Get<LoggerSettings>();

            // The existence check lets repeated calls reuse the repository instead of creating it
            // again.
            if (!LoggerManager.RepositorySelector.ExistsRepository(LoggerSettings.Repository))
                LoggerManager.RepositorySelector.CreateRepository(LoggerSettings.Repository, null);
            var log = LogManager.GetLogger(LoggerSettings.Repository, LoggerSettings.DefaultName);
            // With no settings, the logger is still registered but left unconfigured.
            if (settings != null)
                log.ConfigureLog4Net(settings);
            return services.AddSingleton<ILog>(log);
        }
    }
}
