using System.Net;
using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.AzureSync.Extensions;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Sync;

/// <summary>
/// The directory sync module as Startup registers it (AddAzureSyncServices); the AD Connect host is a
/// remote shell that answers the cmdlets with the output given here.
/// </summary>
public class AzureSyncTests
{
    internal static IShellObject Output(params (string Name, object Value)[] props)
    {
        var graph = new GraphObject();
        foreach (var (name, value) in props)
        {
            graph.Set(name, value);
        }
        return ShellObject.FromGraph(graph);
    }

    private static (IAzureConnectShell Shell, FakeInvoke Invoke) Services(Func<string, IEnumerable<IShellObject>> answer)
    {
        var invoke = new FakeInvoke(answer);
        var provider = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(AzureSyncTests)))
            .AddAzureSyncServices(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["AzureSyncSettings:IdleWaitTimeout"] = "00:00:01" })
                .Build())
            .AddSingleton<IShellSessionFactory>(new FakeSessionFactory(invoke))
            .BuildServiceProvider();
        Assert.Equal(TimeSpan.FromSeconds(1), provider.GetRequiredService<IOptions<AzureSyncSettings>>().Value.IdleWaitTimeout);
        return (provider.GetRequiredService<IAzureConnectShell>(), invoke);
    }

    [Fact]
    public void Registration_RegistersTheSyncServicesAndPolicies()
    {
        var services = new ServiceCollection().AddAzureSyncServices(new ConfigurationBuilder().Build());
        Assert.Contains(services, d => d.ServiceType == typeof(IAzureADConnectDiscovery));
        Assert.Contains(services, d => d.ServiceType == typeof(IAzureCloudSyncService));
        Assert.Equal(3, services.Count(d => d.ServiceType == typeof(Cyverex.ServiceManager.Policy.Contracts.Policy)));
    }

    [Fact]
    public async Task Instance_IsReadFromTheConnectorAndPartitionOutput()
    {
        var (shell, invoke) = Services(script => script switch
        {
            "Get-ADSyncConnector" => new[]
            {
                Output(("Identifier", "c-1"), ("Name", "corp.local"), ("Type", "AD"), ("Subtype", "")),
                Output(("Identifier", "c-2"), ("Name", "tenant - AAD"), ("Type", "Extensible2"))
            },
            "Get-ADSyncConnector -Identifier c-1 | select-object Partitions -ExpandProperty Partitions" => new[]
            {
                Output(("DN", "DC=corp,DC=local"), ("Name", "corp.local")),
                Output(("DN", "DC=child,DC=corp,DC=local"), ("Name", "child.corp.local"))
            },
            _ => Array.Empty<IShellObject>()
        });

        var server = await shell.GetInstanceAsync("sync01", new NetworkCredential("svc", "pw"));

        Assert.Equal("sync01", server!.Host);
        Assert.Equal("svc", server.Credential.UserName);
        Assert.Equal(new[] { "c-1", "c-2" }, server.Connectors.Select(c => c.Id));
        Assert.Equal("AD", server.Connectors[0].Type);
        Assert.Equal(new[] { "DC=corp,DC=local", "DC=child,DC=corp,DC=local" }, server.Connectors[0].Partitions.Select(p => p.DN));
        Assert.Empty(server.Connectors[1].Partitions);
        Assert.Equal("Import-Module ADSync", invoke.Scripts[0]);
    }

    [Fact]
    public async Task DeltaSync_OnABusyServerWithoutWaiting_ReadsTheSchedulerAndStillStartsTheCycle()
    {
        var (shell, invoke) = Services(script => script switch
        {
            "Get-ADSyncScheduler" => new[]
            {
                Output(("CurrentlyEffectiveSyncCycleInterval", TimeSpan.FromMinutes(30)), ("SyncCycleEnabled", true),
                    ("SyncCycleInProgress", true), ("NextSyncCyclePolicyType", "Delta"))
            },
            _ => Array.Empty<IShellObject>()
        });

        var scheduler = await shell.GetSchedulerAsync("sync01", null);
        Assert.Equal(TimeSpan.FromMinutes(30), scheduler!.CurrentlyEffectiveSyncCycleInterval);
        Assert.True(scheduler.SyncCycleEnabled);
        Assert.True(scheduler.SyncCycleInProgress);
        Assert.Equal("Delta", scheduler.NextSyncCyclePolicyType);

        await shell.RunDeltaPolicyAsync("sync01", null, false);
        Assert.Equal(new[] { "Import-Module ADSync", "Get-ADSyncScheduler", "Import-Module ADSync", "Get-ADSyncScheduler",
            "Start-ADSyncSyncCycle -PolicyType Delta" }, invoke.Scripts);
    }

    private sealed class FakeSessionFactory(FakeInvoke invoke) : IShellSessionFactory
    {
        public Task<IShellSession> CreateAsync(IEnumerable<ShellScript> initialScripts = null!) =>
            Task.FromResult<IShellSession>(new FakeSession(invoke));

        public Task<IShellSession> CreateAsync(string computer, NetworkCredential credential = null!) => throw new NotSupportedException();

        public Task<IShellSession> CreateCloudAsync(Uri uri, string configurationName, NetworkCredential credential) => throw new NotSupportedException();
    }

    private sealed class FakeSession(FakeInvoke invoke) : IShellSession
    {
        public bool IsAvailable => true;
        public bool IsValid => true;
        public int Id => 1;
        public string Name => "fake";
        public void Dispose() { }
        public IRemoteInvoke CreateRemoteInvoke(string computer, NetworkCredential credential = null!, string sessionNamePrefix = null!) => invoke;
        public void SetVariable(string name, object value) => throw new NotSupportedException();
        public object GetVariable(string name) => throw new NotSupportedException();
        public IEnumerable<IShellObject> InvokePipeScript(string script) => throw new NotSupportedException();
        public IEnumerable<IShellObject> InvokePipeCommand(string command, System.Collections.IDictionary parameters = null!) => throw new NotSupportedException();
        public IEnumerable<IShellObject> InvokePipeCommand(IEnumerable<PipelineCommand> commands, System.Collections.IEnumerable input = null!) => throw new NotSupportedException();
        public ShellResult TryInvokePipeCommand(string command, System.Collections.IDictionary parameters = null!) => throw new NotSupportedException();
        public IEnumerable<IShellObject> InvokeFunction(string scriptName, string function, IEnumerable<string> parameters = null!) => throw new NotSupportedException();
        public void ImportRemoteSession(string uri, string configName, NetworkCredential credential = null!, string prefix = null!, string authentication = null!,
            bool allowRedirection = true, IDictionary<string, object> additionalImportParams = null!) => throw new NotSupportedException();
        public void ImportRemoteSession(string computer, TimeSpan connectTimeout, NetworkCredential credential = null!) => throw new NotSupportedException();
        public IEnumerable<IShellObject> InvokeScript(string script) => throw new NotSupportedException();
        public IEnumerable<IShellObject> InvokeCommand(string command, System.Collections.IDictionary parameters = null!) => throw new NotSupportedException();
        public Task<IEnumerable<IShellObject>> InvokeCommandAsync(string command, System.Collections.IDictionary parameters = null!) => throw new NotSupportedException();
    }

    private sealed class FakeInvoke(Func<string, IEnumerable<IShellObject>> answer) : IRemoteInvoke
    {
        public List<string> Scripts { get; } = new();
        public string Host => "sync01";
        public IEnumerable<IShellObject> Execute(string scriptBlock)
        {
            Scripts.Add(scriptBlock);
            return scriptBlock == "Import-Module ADSync" ? Array.Empty<IShellObject>() : answer(scriptBlock);
        }
        public ShellResult TryExecute(string scriptBlock, params object[] arguments) => throw new NotSupportedException();
        public IEnumerable<IShellObject> CopyTo(string source, string target) => throw new NotSupportedException();
        public IEnumerable<IShellObject> CopyFrom(string source, string target) => throw new NotSupportedException();
        public RemoteSessionInfo GetSessionInfo() => throw new NotSupportedException();
        public void Dispose() { }
    }
}
