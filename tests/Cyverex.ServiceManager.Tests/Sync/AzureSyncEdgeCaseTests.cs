using System.Net;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.AzureSync.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Sync;

/// <summary>
/// The AD Connect services as AddAzureSyncServices registers them, against a remote shell that answers
/// the cmdlets with the output given here and a store that links every domain to one sync server.
/// </summary>
public class AzureSyncEdgeCaseTests
{
    private sealed class Shell
    {
        public List<string> Scripts { get; } = new();
        public int Disposed { get; set; }
    }

    private static IServiceProvider Services(Shell shell, Func<string, IEnumerable<IShellObject>?> answer)
    {
        var invoke = FakeOf<IRemoteInvoke>.Create((method, args) =>
        {
            switch (method.Name)
            {
                case nameof(IRemoteInvoke.Execute):
                    shell.Scripts.Add((string)args[0]!);
                    return answer((string)args[0]!);
                case nameof(IDisposable.Dispose):
                    shell.Disposed++;
                    return null;
                default:
                    return null;
            }
        });
        var session = FakeOf<IShellSession>.Create((method, args) => method.Name == nameof(IShellSession.CreateRemoteInvoke) ? invoke : null);
        var factory = FakeOf<IShellSessionFactory>.Create((method, args) => Task.FromResult(session));

        // Every domain is linked to the sync server srv-1, whose record names the host sync01.
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name != nameof(IRequestService.GetAsync))
            {
                return null;
            }
            var path = (string)args[0]!;
            var item = new GraphObject();
            if (path.EndsWith("/syncServer"))
            {
                item.SetId("srv-1");
            }
            else
            {
                item.Set("name", "sync01");
            }
            return Task.FromResult(item);
        });

        return new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(AzureSyncEdgeCaseTests)))
            .AddAzureSyncServices(new ConfigurationBuilder().Build())
            .AddSingleton(factory)
            .AddSingleton(requests)
            .AddSingleton(FakeOf<ICacheService>.Create((method, args) => null))
            .AddSingleton(FakeOf<ICredentialService>.Create((method, args) => null))
            .BuildServiceProvider();
    }

    [Fact]
    public async Task Instance_WhenAConnectorsPartitionQueryGivesNoResult_HasThatConnectorWithoutPartitions()
    {
        var shell = new Shell();
        // The partition query of the connector gives no result object rather than an empty list.
        var provider = Services(shell, script => script == "Get-ADSyncConnector"
            ? new[] { AzureSyncTests.Output(("Identifier", "c-1"), ("Name", "tenant - AAD"), ("Type", "Extensible2")) }
            : null);

        var server = await provider.GetRequiredService<IAzureConnectShell>().GetInstanceAsync("sync01", new NetworkCredential("svc", "pw"));

        var connector = Assert.Single(server!.Connectors);
        Assert.Equal("c-1", connector.Id);
        Assert.Empty(connector.Partitions);
    }

    [Fact]
    public async Task DomainSync_ForTwoDomainsOfOneSyncServer_RunsTheServerOnceAndReportsBothDomains()
    {
        var shell = new Shell();
        var provider = Services(shell, script => Array.Empty<IShellObject>());
        var corp = new GraphObject();
        corp.SetId("d-corp");
        var child = new GraphObject();
        child.SetId("d-child");

        var synced = await provider.GetRequiredService<IAzureADConnectService>().StartDomainSyncAsync(new[] { corp, child }, null!);

        Assert.Equal(new[] { corp, child }, synced.OrderBy(d => d == corp ? 0 : 1));
        Assert.Single(shell.Scripts, "Start-ADSyncSyncCycle -PolicyType Delta");
        // The remote connection opened for the run is closed when the run ends.
        Assert.Equal(1, shell.Disposed);
    }
}
