/*
 * Wires the alerting module into the dependency injection container in one fluent chain on the
 * service collection. Storage, schema and link builders, rule, notification and mail services,
 * policies, connectors and job actions are all registered here. Several types are registered once
 * as concrete singletons and then exposed under other service types through factories that resolve
 * that same instance. Connectors and job actions are registered against shared interfaces and told
 * apart by a graph type name string.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Alerting.Jobs;
using Cyverex.ServiceManager.Alerting.NotificationRules;
using Cyverex.ServiceManager.Alerting.Policies;
using Cyverex.ServiceManager.Alerting.Teams;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Alerting
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Returns the same collection so the call can be chained with other module registrations.
        /// </summary>
        public static IServiceCollection AddAlertingServices(this IServiceCollection services)
            => services
                .RegisterSingletonProvider<AlertingRootProvider>()
                .AddTransient<ITableSchemaBuilder, AlertTableSchemaBuilder>()
                .AddTransient<IStorageInitializer, AlertStorageInitializer>()
                .AddTransient<ISchemaBuilder, AlertSchemaBuilder>()
                .AddSingleton<IIdentityLookup, IdentityLookup>()
                .AddSingleton<IConnectorService, ConnectorService>()
                .AddTransient<ILinkDefintionBuilder, AlertLinkDefintionBuilder>()
                .AddSingleton<AlertingService>()
                .AddSingleton<IAlertingService>(sp => sp.GetService<AlertingService>())
                .AddHostedService(sp => sp.GetService<AlertingService>())
                .AddSingleton<IAlertRulesService, RulesService>()
                .AddSingleton<IAlertNotificationService, AlertNotificationService>()
                .AddSingleton<IAlertBuilder, AlertBuilder>()
                .AddSingleton<ISystemAlertsService, SystemAlertsService>()
                .AddTransient<IInitializationTask, AlertingInitialization>()

                .AddSingleton<IDriveItems, DriveItems>()
                .AddSingleton<ITeamsIdentities, TeamsIdentities>()
                .AddSingleton<IJobTraits, AlertJobTraits>()
                .AddSingleton<IMailClient, MailClient>()
                .AddSingleton<IExchangeOnlineClient, ExchangeOnlineClient>()
                .AddSingleton<ISmtpMessageClient, SmtpMailClient>()
                .AddSingleton<IAlertingQueue, AlertingQueue>()
                .AddSingletons<INotificationRuleService, ISchemaCache, NotificationRuleService>()
                .AddSingleton<IJobNotificationRuleService, JobNotificationRuleService>()
                .AddSingleton<INotificationChannelService, NotificationChannelService>()
                .AddSingleton<IJobNotificationRuleTemplates, JobNotificationRuleTemplates>()
                .AddSingleton(typeof(IJobTraitsImpl<Schema.Contracts.Models.Alerting.alertRule, Schema.Contracts.Models.Alerting.alertingRecord, Schema.Contracts.Models.Jobs.actionRecord>), typeof(AlertTraitsImpl))
                .AddSingleton<IAlertActionsBuilder, AlertActionsBuilder>()

                .AddPolicy<AlertingPolicy>()
                .AddPolicy<DefaultConnectorPolicy>()
                .AddPolicy<RuleCachePolicy>()
                .AddPolicy<ConnectorPolicy>()
                .AddPolicy<RuleValidationPolicy>()
                .AddPolicy<AlertOwnerPolicy>()
                .AddPolicy<RuleActionsPolicy>()
                .AddPolicy<AlertActionsPolicy>()
                .AddPolicy<NotificationRulePolicy>()
                .AddPolicy<JobNotificationRulePolicy>()
                .AddSingleton<RuleFilterPolicy>()
                .AddSingleton<Policy.Contracts.Policy>(sp => sp.GetService<RuleFilterPolicy>())
                .AddSingleton<IManagementSystemCache>(sp => sp.GetService<RuleFilterPolicy>())

                .AddTransient<IAlertingConnector, TeamsConnector>("cyverex.graph.teamsConnector")
                .AddTransient<ITeamsConnectorConfig, TeamsConnectorConfig>()
                .AddTransient<ITeamsFormatter, TeamsFormatter>()
                .AddTransient<IAlertingConnector, MailConnector>("cyverex.graph.mailConnector")
                .AddTransient<IExchangeOnlineConnectorConfig, MailConnectorConfig>()
                .AddTransient<IAlertingConnector, SmtpConnector>("cyverex.graph.smtpConnector")
                .AddTransient<ISmtpConnectorConfig, SmtpConnectorConfig>()
                .AddTransient<IContractUpgrader, AlertingContractUpgrader>()

                .AddTransient<IJobAction, SendMailAlertAction>("cyverex.graph.sendMailAlertActionConfig")
                .AddTransient<IJobAction, SendMailNotificationAction>("cyverex.graph.sendMailNotificationActionConfig")
                .AddTransient<IJobAction, SendTeamsAlertAction>("cyverex.graph.sendTeamsAlertActionConfig")
                .AddTransient<IJobAction, SendTeamsNotificationAction>("cyverex.graph.sendTeamsNotificationActionConfig")
                .AddTransient<IJobAction, RuleExecutionAction>("cyverex.graph.rulesExecutionActionConfig")
                .AddTransient<IJobAction, RollbackAction>("cyverex.graph.rollbackActionConfig")

                .AddJobAction<RaiseChangeAlertAction>()
                .AddJobAction<RaiseThreatAlertAction>()
                .AddJobAction<DetectThreatsAction>();
    }
}
