using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.ForestRecovery.Action;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.ForestRecovery;

/// <summary>
/// Forest recovery steps run against a domain controller's agent: the agent answers each command, and the
/// step grades the answer, waits for the other controllers or writes its log.
/// </summary>
public class ForestRecoveryStepTests
{
    /// <summary>An agent that answers every command with a successful result of the type the step asks for.</summary>
    private static IAgentTaskService Agent(Func<agentCommand, agentActionResult?>? answer = null) => FakeOf<IAgentTaskService>.Create((m, a) =>
    {
        if (m.Name != nameof(IAgentTaskService.ExecuteCommandAsync))
        {
            return null;
        }
        var resultType = m.ReturnType.GetGenericArguments()[0];
        var result = answer?.Invoke((agentCommand)a[^1]!) ?? (agentActionResult)Activator.CreateInstance(resultType)!;
        result.executionResult = executionResult.success;
        return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(resultType).Invoke(null, new object[] { result });
    });

    private static IJobActionContext Context(actionConfig config)
    {
        var jobContext = FakeOf<IJobContext>.Create((m, a) => m.Name == nameof(IJobContext.GetActionResults)
            ? Array.CreateInstance(m.GetGenericArguments()[0], 0)
            : null);
        return FakeOf<IJobActionContext>.Create((m, a) => m.Name switch
        {
            nameof(IJobActionContext.GetConfig) => config,
            "get_JobContext" => jobContext,
            "get_Messages" => FakeOf<IActionMessages>.Create((m, a) => null),
            "get_CancellationToken" => CancellationToken.None,
            _ => null
        });
    }

    [Fact]
    public async Task StorageAccess_WhenTheAgentAnswersWithTheStorageIdInOtherCase_KeepsTheNetworkLocation()
    {
        var storage = new networkStorage();
        storage.Set("id", "6F9619FF-8B86-D011-B42D-00C04FC964FF");
        storage.Set("type", storageType.network);
        storage.Set("objectPath", GraphPath.Build(GraphPath.Storages, storage.GetId()));
        var requests = FakeOf<IRequestService>.Create((m, a) => m.Name switch
        {
            nameof(IRequestService.TryGetAsync) when (string?)a[0] == storage.GetObjectPath() => Task.FromResult<GraphObject>(storage),
            nameof(IRequestService.ExecuteActionAsync) => Task.FromResult<object>(new storageLocation { path = @"\\backup01\dc" }),
            _ => null
        });
        // the agent reports the share it reached under the storage id in lower case
        var agent = Agent(command => new accessStoragesActionResult
        {
            commandResult = new accessStoragesCommandResult
            {
                locations = new[]
                {
                    new locationAccessResult
                    {
                        storageId = storage.GetId()!.ToLowerInvariant(),
                        path = ((accessStoragesCommand)command).locations[0].path,
                        resolvedPaths = new[] { @"\\10.0.0.5\dc\dc01.vhdx" }
                    }
                }
            }
        });
        var config = new accessStoragesActionConfig
        {
            managedHost = new softLink { id = "host-1", objectName = "dc01" },
            storages = new[] { new softLink { id = storage.GetId() } }
        };
        var action = new AccessStoragesAction(LogManager.GetLogger(typeof(ForestRecoveryStepTests)), requests, agent,
            FakeOf<IDnsClientService>.Create((m, a) => null), FakeOf<ILocalStorageService>.Create((m, a) => null),
            FakeOf<ICloudDeploymentService>.Create((m, a) => null));

        var result = Assert.IsType<accessStoragesActionResult>(await action.ExecuteAsync(Context(config)));

        Assert.Equal(executionResult.success, result.executionResult);
        var location = Assert.Single(result.locations);
        Assert.Equal(storage.GetId(), location.storageId);
        Assert.Equal(@"\\10.0.0.5\dc\dc01.vhdx", location.path);
    }

    [Fact]
    public async Task CleanOSRestore_WithoutAnAccessBackupStep_RestoresFromTheConfiguredPath()
    {
        alternateRestoreCommand? sent = null;
        var agent = Agent(command => { sent = command as alternateRestoreCommand; return null; });
        var config = new alternateRestoreActionConfig
        {
            managedHost = new softLink { id = "host-1", objectName = "dc01" },
            actionTarget = new softLink { objectName = "dc01" },
            backupPath = @"D:\Backups\dc01.vhdx"
        };
        var log = LogManager.GetLogger(typeof(ForestRecoveryStepTests));
        var action = new AlternateRestoreAction(log, null!, agent, new ServiceManager.ForestRecovery.BackupMetadata(log, null!, null!, null!, null!));

        var result = await action.ExecuteAsync(Context(config));

        Assert.Equal(executionResult.success, result.executionResult);
        Assert.Equal(@"D:\Backups\dc01.vhdx", sent!.backupPath);
    }

    [Fact]
    public async Task BackupUpload_WhenTheCopyToTheShareFails_UploadsToTheCloudFromTheLocalBackup()
    {
        var local = new backupLocation { storageId = "storage-1", path = @"D:\Backups\dc01" };
        var share = new backupLocation { storageId = "storage-2", path = @"\\backup01\dc" };
        var cloud = new backupLocation { storageId = "storage-3", path = @"\\cloud01\dc" };
        var shareStorage = new networkStorage();
        shareStorage.Set("id", share.storageId);
        shareStorage.Set("type", storageType.network);
        var cloudStorage = new networkStorage();
        cloudStorage.Set("id", cloud.storageId);
        cloudStorage.Set("type", storageType.network);
        cloudStorage.Set("cloudStorage", true);
        var requests = FakeOf<IRequestService>.Create((m, a) => m.Name switch
        {
            nameof(IRequestService.TryGetAsync) when m.ReturnType == typeof(Task<agent>) => Task.FromResult(new agent { id = "agent-1" }),
            nameof(IRequestService.TryGetAsync) when m.ReturnType == typeof(Task<fileStorage>) => Task.FromResult<fileStorage>(new localFileStorage()),
            nameof(IRequestService.SearchAllAsync) => Task.FromResult(new List<fileStorage> { shareStorage, cloudStorage }),
            nameof(IRequestService.GetAsync) when (string?)a[0] == GraphPath.Build(GraphPath.BackupSets, "backup-1") => Task.FromResult(new backupSet { id = "backup-1" }),
            nameof(IRequestService.ExecuteActionAsync) => Task.FromResult<object>(new backupSet { id = "backup-2" }),
            _ => null
        });
        // the agent cannot write to the share, and copies to the cloud storage
        var copies = new List<backupCopyCommand>();
        var agentTasks = FakeOf<IAgentTaskService>.Create((m, a) =>
        {
            if (m.Name != nameof(IAgentTaskService.ExecuteCommandAsync))
            {
                return null;
            }
            var copy = (backupCopyCommand)a[^1]!;
            copies.Add(copy);
            return Task.FromResult(copy.targetLocation.storageId == share.storageId
                ? new agentActionResult { executionResult = executionResult.failure, errors = new[] { new executionError { message = "Access denied" } } }
                : new agentActionResult { executionResult = executionResult.success, commandResult = new backupCopyCommandResult { backupSet = new backupSetMetadata() } });
        });
        var config = new uploadBackupActionConfig
        {
            managedHost = new softLink { id = "host-1", objectName = "dc01", objectPath = "hosts/host-1" },
            backupId = "backup-1",
            sourceLocation = local,
            targetLocations = new[] { share, cloud }
        };
        var action = new UploadBackupAction(LogManager.GetLogger(typeof(ForestRecoveryStepTests)), requests, agentTasks, null!, null!, null!);

        await action.ExecuteAsync(Context(config));

        var toCloud = Assert.Single(copies, c => c.targetLocation.storageId == cloud.storageId);
        Assert.Equal(local.path, toCloud.sourceLocation.path);
    }

    [Fact]
    public async Task PromotingAndDemotingAController_LogNoPasswordOfTheCommand()
    {
        var lines = new List<string>();
        var logger = FakeOf<ILog>.Create((m, a) =>
        {
            lines.AddRange(a.Where(v => v != null).Select(v => v!.ToString()!));
            return null;
        });

        var promote = new promoteControllerActionConfig
        {
            managedHost = new softLink { id = "host-2", objectName = "dc02" },
            dnsDomainName = "corp.example",
            replicationPartner = "dc01",
            domainUserName = "CORP\\admin",
            domainUserPassword = "Adm1n-pass",
            dSRMPassword = "Dsrm-pass"
        };
        await new PromoteControllerAction(logger, null!, Agent(), null!).ExecuteAsync(Context(promote));

        var demote = new demoteControllerActionConfig
        {
            managedHost = new softLink { id = "host-3", objectName = "dc03" },
            domainUserName = "CORP\\admin",
            domainUserPassword = "Adm1n-pass",
            dSRMPassword = "Dsrm-pass"
        };
        await new DemoteControllerAction(logger, null!, Agent()).ExecuteAsync(Context(demote));

        Assert.Contains(lines, l => l.Contains("corp.example"));
        Assert.DoesNotContain(lines, l => l.Contains("Adm1n-pass") || l.Contains("Dsrm-pass"));
    }

    [Fact]
    public async Task SystemBackup_WhenTheFirstLocationFailsAndTheNextOneBacksUp_SucceedsAndUploadsFromTheNextOne()
    {
        var local = new backupLocation { storageId = "storage-1", path = @"D:\Backups" };
        var share = new backupLocation { storageId = "storage-2", path = @"\\backup01\dc" };
        var config = new systemBackupActionConfig
        {
            name = "Back up dc01",
            managedHost = new softLink { id = "host-1", objectName = "dc01", objectPath = "hosts/host-1" },
            locations = new[] { local, share }
        };
        var upload = new uploadBackupActionConfig();
        var requests = FakeOf<IRequestService>.Create((m, a) => m.Name switch
        {
            nameof(IRequestService.TryGetAsync) when m.ReturnType == typeof(Task<agent>) => Task.FromResult(new agent { id = "agent-1" }),
            nameof(IRequestService.GetAsync) when m.ReturnType == typeof(Task<domainControllersBackupJob>) => Task.FromResult(new domainControllersBackupJob()),
            nameof(IRequestService.ExecuteActionAsync) => Task.FromResult<object>(new backupSet { id = "backup-1", name = "dc01 backup", size = 1024 }),
            _ => null
        });
        // the agent cannot write to the local disk, and backs up to the share
        var agentTasks = FakeOf<IAgentTaskService>.Create((m, a) => m.Name != nameof(IAgentTaskService.ExecuteCommandAsync) ? null
            : Task.FromResult(((backupCommand)a[^1]!).backupPath == local.path
                ? new agentActionResult { executionResult = executionResult.failure, errors = new[] { new executionError { message = "Access denied" } } }
                : new agentActionResult { executionResult = executionResult.success, commandResult = new backupCommandResult { backupSet = new backupSetMetadata() } }));
        var target = new GraphObject();
        target.Set("jobId", "job-1");
        var jobContext = FakeOf<IJobContext>.Create((m, a) => m.Name switch
        {
            "get_TargetObject" => target,
            "get_ActionConfigs" => new actionConfig[] { config, upload },
            _ => null
        });
        var messages = FakeOf<IActionMessages>.Create((m, a) => null);
        var context = FakeOf<IJobActionContext>.Create((m, a) => m.Name switch
        {
            nameof(IJobActionContext.GetConfig) => config,
            "get_JobContext" => jobContext,
            "get_Messages" => messages,
            "get_CancellationToken" => CancellationToken.None,
            _ => null
        });
        var action = new SystemBackupAction(LogManager.GetLogger(typeof(ForestRecoveryStepTests)), requests, agentTasks,
            FakeOf<ILocalStorageRetentionService>.Create((m, a) => null), null!, null!);

        var result = await action.ExecuteAsync(context);

        Assert.Equal(executionResult.success, result.executionResult);
        Assert.Equal("backup-1", upload.backupId);
        Assert.Same(share, upload.sourceLocation);
        Assert.Equal(new[] { local }, upload.targetLocations);
    }
}
