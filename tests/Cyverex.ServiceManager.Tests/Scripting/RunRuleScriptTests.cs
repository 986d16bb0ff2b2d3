using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using Cyverex.ServiceManager.Cache.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.PowerShell.Host;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Scripting.Extensions;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Scripting;

public class RunRuleScriptTests
{
    private static readonly script Rule = new()
    {
        id = "6d1c1f0e-4f7a-4d0b-9a53-2f4b8a1e0c11",
        name = "stop on warning",
        lastModifiedDateTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        body = "function Run-Action($ActionContext) { Set-ActionResult Warning -Stop:($ActionContext.JobContext.JobId -eq 'job-1') }",
    };

    /// <summary>The scripting services as the service adds them, each session a local one.</summary>
    internal static IServiceProvider LocalScripting(IRequestService requests, Action<ScriptingOptions>? options = null)
    {
        var services = new ServiceCollection()
            .AddSingleton(log4net.LogManager.GetLogger(typeof(RunRuleScriptTests)))
            .AddSingleton(requests)
            .AddSingleton(FakeOf<ISchema>.Create((_, _) => null))
            .AddSingleton(FakeOf<IPerfCounterService>.Create((_, _) => null))
            .AddInjectionServices()
            .AddCacheServices(new ConfigurationBuilder().Build())
            .AddPowerShellServices(new ConfigurationBuilder().Build())
            .AddScriptingServices();
        if (options != null)
            services.Configure(options);
        IServiceProvider? provider = null;
        services.AddSingleton(FakeOf<IShellSessionFactory>.Create((m, a) => m.Name == nameof(IShellSessionFactory.CreateAsync) && a.Length == 1 ? Task.FromResult(LocalSession(provider!)) : null));
        return provider = services.BuildServiceProvider();
    }

    /// <summary>A local session as ShellSessionFactory opens it, less its execution policy setting, which fails off Windows.</summary>
    private static IShellSession LocalSession(IServiceProvider services)
    {
        var host = new ShellHost(log4net.LogManager.GetLogger(typeof(RunRuleScriptTests)), new PSObject(new HostPrivateData { ServiceProvider = services }));
        var runspace = RunspaceFactory.CreateRunspace(host, InitialSessionState.CreateDefault());
        runspace.Open();
        return new ShellSession(runspace, new PowerShellSettings(), log4net.LogManager.GetLogger(typeof(RunRuleScriptTests)), null);
    }

    /// <summary>A storage answer: the item as the task type the called method returns.</summary>
    internal static object Answer(MethodInfo method, GraphObject item) =>
        typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, new object[] { item })!;

    /// <summary>The running job as the job engine hands it to an action: job-1, this action's config.</summary>
    private static IJobActionContext ActionContext(actionConfig config)
    {
        var job = FakeOf<IJobContext>.Create((m, _) => m.Name == "get_JobId" ? "job-1" : null);
        return FakeOf<IJobActionContext>.Create((m, a) => m.Name switch
        {
            "get_JobContext" => job,
            "GetConfig" => config,
            nameof(IJobActionContext.AllocateResult) => AllocateResult(m.ReturnType, (executionResult)a[0]!, (bool)a[2]!),
            _ => null,
        });
    }

    private static actionResult AllocateResult(Type type, executionResult result, bool stop)
    {
        var allocated = (actionResult)Activator.CreateInstance(type)!;
        allocated.executionResult = result;
        allocated.ruleExecutionAborted = stop;
        return allocated;
    }

    [Fact]
    public async Task Custom_script_rule_runs_in_a_pooled_local_session_and_its_result_stops_the_rule()
    {
        // the stored script comes from the service's storage, which is not here
        var requests = FakeOf<IRequestService>.Create((m, a) => (m.Name, a[0]) switch
        {
            (nameof(IRequestService.GetAsync), "scripts('rule')") => Answer(m, Rule),
            _ => null,
        });
        var provider = LocalScripting(requests);

        var action = provider.GetRequiredService<IFactory<IJobAction>>().GetInstance("cyverex.graph.runRuleScriptActionConfig");
        var config = new runRuleScriptActionConfig { name = "run script", script = new softLink { objectPath = "scripts('rule')" } };

        var result = await action.ExecuteAsync(ActionContext(config));

        Assert.Equal(executionResult.warning, result.executionResult);
        Assert.True(result.ruleExecutionAborted);
    }
}
