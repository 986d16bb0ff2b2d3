/*
 * Registers the scripting module's services with the dependency-injection container. The schema,
 * table schema, storage and link builders, the rule-script job action and the script filter
 * enumerator are transient. The scripting service and the session pool are singletons, and the
 * script validation policy is added as a policy.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Scripting.Policies;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Jobs;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Scripting.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddScriptingServices(this IServiceCollection services)
    {
        return services
            .AddTransient<ISchemaBuilder, ScriptingSchemaBuilder>()
            .AddTransient<ITableSchemaBuilder, ScriptingTableSchemaBuilder>()
            .AddTransient<IStorageInitializer, ScriptingStorageInitializer>()
            .AddTransient<ILinkDefintionBuilder, ScriptingLinkDefintionBuilder>()
            .AddSingleton<IScriptingService, ScriptingService>()
            .AddTransient<IJobAction, RunRuleScriptAction>("cyverex.graph.runRuleScriptActionConfig")
            .AddTransient<IScriptFilterEnumerator, ScriptFilterEnumerator>()
            .AddSingleton<ISessionsPool, SessionsPool>()
            .AddPolicy<ScriptValidationPolicy>();
    }
}
