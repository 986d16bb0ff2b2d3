/*
 * Wires the agents module into dependency injection through a single extension method. The
 * management services are singletons, so each is one shared instance per container. The
 * authorization rule, the two job actions and the schema, link, storage and table builders are
 * transient. Five policies are added, and the AgentSettings configuration section is bound to the
 * AgentSettings options type.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Agents.Policies;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Authorization;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Agents.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddAgentServices(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            // The section is found by the class name AgentSettings, so renaming the class changes
            // which configuration section is read.
            var agentSettingsSection = configuration
                .GetSection(nameof(AgentSettings));

            // The calls can be chained because each returns the same collection. Each job action
            // is registered with a string naming its config type, and Configure makes the bound
            // AgentSettings available through the options system.
            return services
                .AddSingleton<IAgentManagementService, AgentManagementService>()
                .AddSingleton<IHostManagementService, HostManagementService>()
                .AddSingleton<IJobManagementService, JobManagementService>()
                .AddSingleton<IHostConnectionService, HostConnectionService>()
                .AddTransient<IAuthorizationRule, AgentAuthorizationRule>()
                .AddTransient<IJobAction, AgentDeploymentAction>("cyverex.graph.agentDeploymentActionConfig")
                .AddTransient<IJobAction, RetrieveLogsAction>("cyverex.graph.retrieveLogsActionConfig")
                .AddPolicy<ManagedHostPolicy>()
                .AddPolicy<AgentPropsCopyPolicy>()
                .AddPolicy<RegisterAgentPolicy>()
                .AddPolicy<AgentLoggingSettingsPolicy>()
                .AddPolicy<AgentHealthPolicy>()
                .AddTransient<ILinkDefintionBuilder, AgentsLinkDefintionBuilder>()
                .AddTransient<ISchemaBuilder, AgentsSchemaBuilder>()
                .AddTransient<IStorageInitializer, AgentsStorageInitializer>()
                .AddTransient<ITableSchemaBuilder, AgentsTableSchemaBuilder>()
                .Configure<AgentSettings>(agentSettingsSection);
        }
    }
}
