using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Actions;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Storage.Management.Extensions;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.StorageManagement;

/// <summary>
/// The backup replication job step of storage management: AddStorageManagementServices registers it,
/// and it copies each source backup set to a local target storage through IReplicationService.
/// </summary>
public class BackupReplicationTests
{
    [Fact]
    public void StorageManagementServices_RegisterTheReplicationActionAndService()
    {
        var services = new ServiceCollection().AddStorageManagementServices(new ConfigurationBuilder().Build());

        Assert.Contains(services, d => d.ImplementationType == typeof(BackupReplicationAction));
        Assert.Contains(services, d => d.ServiceType == typeof(IReplicationService));
    }

    private static async Task<actionResult> RunAsync(storageType targetType, Func<string, backupSet> replicate)
    {
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.TryGetAsync) && method.ReturnType == typeof(Task<fileStorage>))
            {
                return Task.FromResult(new fileStorage { id = "target", type = targetType });
            }
            if (method.Name == nameof(IRequestService.TryGetAsync) && method.ReturnType == typeof(Task<backupSet>))
            {
                var path = (string)args[0]!;
                return Task.FromResult(new backupSet { id = path, storageId = "source" });
            }
            return null;
        });
        var replication = FakeOf<IReplicationService>.Create((method, args) =>
            method.Name == nameof(IReplicationService.ReplicateBackupAsync)
                ? Task.Run(() => replicate((string)args[0]!))
                : null);
        var config = new backupReplicationActionConfig
        {
            sourceStorages = Array.Empty<softLink>(),
            sourceBackups = new[] { new softLink { objectPath = "b1" }, new softLink { objectPath = "b2" } },
            targetStorages = new[] { new softLink { objectPath = "storages/target" } }
        };
        var context = FakeOf<IJobActionContext>.Create((method, args) => method.Name switch
        {
            nameof(IJobActionContext.GetConfig) => config,
            "get_" + nameof(IJobActionContext.JobContext) => FakeOf<IJobContext>.Create((m, a) => null),
            "get_" + nameof(IJobActionContext.ActionRecord) => new actionRecord(),
            _ => null
        });

        var action = new BackupReplicationAction(LogManager.GetLogger(typeof(BackupReplicationTests)), null!, replication, requests, null!);
        return await action.ExecuteAsync(context);
    }

    [Fact]
    public async Task Replication_CopiesEachBackup_AndAFailedCopyBecomesAnErrorWithoutStoppingTheRest()
    {
        var result = (backupReplicationActionResult)await RunAsync(storageType.local, id => id == "b1"
            ? throw new InvalidOperationException("share busy")
            : new backupSet { id = "copy-" + id, storageId = "target", location = "/srv/copy" });

        var location = Assert.Single(result.locations);
        Assert.Equal(("b2", "copy-b2", "target"), (location.sourceBackupId, location.targetBackupId, location.storageId));
        Assert.Equal(executionResult.failure, result.executionResult);
        Assert.Contains("share busy", Assert.Single(result.errors).message);
    }

    [Fact]
    public async Task Replication_ToANonLocalStorage_CopiesNothingAndFails()
    {
        var copied = false;
        var result = await RunAsync(storageType.network, id => { copied = true; return new backupSet(); });

        Assert.False(copied);
        Assert.True(result.idleRun);
        Assert.Equal(executionResult.failure, result.executionResult);
    }
}
