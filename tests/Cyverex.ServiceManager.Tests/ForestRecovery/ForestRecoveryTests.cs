using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.ForestRecovery.Action;
using Cyverex.ServiceManager.ForestRecovery.Agent;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.ForestRecovery;

/// <summary>
/// The forest recovery module: its registration names each recovery step by the action config it runs,
/// and a step's command for a domain controller's agent is queued as a task that the agent picks up,
/// starts and completes.
/// </summary>
public class ForestRecoveryTests
{
    [Fact]
    public void AddForestRecovery_RegistersEachStepUnderTheNameOfTheConfigItRuns()
    {
        var services = new ServiceCollection()
            .AddInjectionServices()
            .AddForestRecovery(new ConfigurationBuilder().Build());
        var named = services.OfType<NamedDescriptor>().Where(d => d.ServiceType == typeof(IJobAction)).ToList();

        Assert.Equal(55, named.Count);
        Assert.Contains(named, d => d.Name == "cyverex.graph.inPlaceRestoreActionConfig" && d.ImplementationType!.Name == "InPlaceRestoreAction");
        Assert.Contains(named, d => d.Name == "cyverex.graph.systemBackupActionConfig" && d.ImplementationType!.Name == "SystemBackupAction");

        // A step reads its config by the type its base class names, so the registered name must be that type's.
        var schemaTypes = typeof(actionConfig).Assembly.GetTypes().Select(t => t.Name).ToHashSet();
        foreach (var descriptor in named)
        {
            var configName = descriptor.Name.Substring("cyverex.graph.".Length);
            Assert.True(schemaTypes.Contains(configName), $"{descriptor.Name} names no schema class");
            var baseType = descriptor.ImplementationType!.BaseType;
            while (baseType != null && !(baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(JobActionBase<>)))
            {
                baseType = baseType.BaseType;
            }
            if (baseType != null)
            {
                Assert.Equal(configName, baseType.GetGenericArguments()[0].Name);
            }
        }
    }

    /// <summary>One agent's task list, kept by path as the request service would.</summary>
    private static IRequestService TaskStore(Dictionary<string, agentTask> tasks) => FakeOf<IRequestService>.Create((method, args) =>
    {
        var path = (string)args[0]!;
        switch (method.Name)
        {
            case nameof(IRequestService.CreateAsync):
                var created = (agentTask)args[1]!;
                created.id = $"task-{tasks.Count + 1}";
                tasks[path + "/" + created.id] = created;
                return Task.FromResult(created);
            case nameof(IRequestService.TryGetAsync):
                return Task.FromResult(tasks.GetValueOrDefault(path));
            case nameof(IRequestService.SearchFirstAsync):
                var filter = ((IEnumerable<QueryOption>)args[2]!).Single().ToString();
                return Task.FromResult(tasks.Values.FirstOrDefault(t => filter.Contains($"'{t.executionState}'")));
            case nameof(IRequestService.UpdateAsync):
                tasks[path].Merge((GraphObject)args[1]!);
                break;
        }
        return null;
    });

    [Fact]
    public async Task ACommandQueuedForAnAgent_IsPickedUpStartedOnceAndCompleted()
    {
        var tasks = new Dictionary<string, agentTask>();
        var requests = TaskStore(tasks);
        var log = LogManager.GetLogger(typeof(ForestRecoveryTests));
        var levels = FakeOf<IMessageLogService>.Create((m, a) => m.Name == nameof(IMessageLogService.GetLevelAsync) ? Task.FromResult(severity.warning) : null);
        var taskService = new AgentTaskService(log, requests, levels, null!, null!);
        var client = new AgentClientService(log, requests, null!, null!);

        var queued = await taskService.CreateAsync("agent-1", "action-1", new renameComputerCommand { computerName = "dc01-new" });

        Assert.Equal(GraphPath.Build(GraphPath.Agents, "agent-1", "tasks", queued.id), tasks.Keys.Single());
        Assert.Equal(severity.warning, queued.command.messageLogLevel);

        var command = await client.GetCommandAsync("agent-1", "127.0.0.1");
        Assert.Equal(queued.id, command!.id);
        Assert.Equal("dc01-new", command.Get<string>(nameof(renameComputerCommand.computerName)));

        Assert.Equal(taskExecutionState.started, await client.StartCommandAsync("agent-1", queued.id, "127.0.0.1"));
        // A started task is no longer handed out, and a second start is refused with the state it is in.
        Assert.Null(await client.GetCommandAsync("agent-1", "127.0.0.1"));
        Assert.Equal(taskExecutionState.started, await client.StartCommandAsync("agent-1", queued.id, "127.0.0.1"));

        await client.CompleteCommandAsync("agent-1", new forestAgentCommandResult { id = queued.id, executionResult = executionResult.success }, "127.0.0.1");
        var done = tasks.Values.Single();
        Assert.Equal(executionResult.success, done.executionResult);
        Assert.Equal(taskExecutionState.finished, done.executionState);

        // A completed task cannot be completed again with another result.
        await client.CompleteCommandAsync("agent-1", new forestAgentCommandResult { id = queued.id, executionResult = executionResult.failure }, "127.0.0.1");
        Assert.Equal(executionResult.success, tasks.Values.Single().executionResult);
    }

    [Fact]
    public void AStepOfTheUninstallationStage_IsStoredApartFromOneOfTheInstallationStage()
    {
        using var services = Provider.QueryPipelineTests.BuildServices(new ServiceCollection().AddCommonServices(new ConfigurationBuilder().Build()));
        var serializer = services.GetRequiredService<ServiceManager.Provider.Contracts.Serialization.IGraphSerializer>();

        Assert.NotEqual(serializer.Serialize(new waitRecoveryStageActionConfig { recoveryStage = recoveryStage.installation }),
            serializer.Serialize(new waitRecoveryStageActionConfig { recoveryStage = recoveryStage.uninstallation }));
    }
}

/// <summary>
/// The plans the forest recovery module creates: a forest's recovery plan and its standby form, the
/// per-controller recovery executors with their ordered steps, and the backup plan with its schedule.
/// </summary>
public class ForestPlanTemplateTests
{
    private static (ServiceManager.ForestRecovery.ForestJobsTemplates templates, List<job> systemJobs) Create()
    {
        var systemJobs = new List<job>();
        var jobs = FakeOf<IJobServices>.Create((m, a) =>
        {
            if (m.Name == nameof(IJobServices.CreateOrUpdateSystemJobAsync))
            {
                systemJobs.Add((job)a[0]!);
                return Task.FromResult((job)a[0]!);
            }
            if (m.Name == nameof(IJobServices.CreateJobAsync))
            {
                // The created job is the template given, as the job service stores it.
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(m.ReturnType.GetGenericArguments()[0]).Invoke(null, new[] { a[0] });
            }
            return null;
        });
        var passwords = FakeOf<ServiceManager.Common.Contracts.IPasswordGenerator>.Create((m, a) => m.Name == "GenerateDefault" ? "generated-secret" : null);
        var requests = FakeOf<IRequestService>.Create((m, a) => null);
        return (new ServiceManager.ForestRecovery.ForestJobsTemplates(LogManager.GetLogger(typeof(ForestPlanTemplateTests)), requests, passwords, jobs), systemJobs);
    }

    [Fact]
    public async Task AForestsRecoveryPlans_RecoverThenCheckHealth_AndTheStandbyPlanDeploysRecoversAndShutsTheSiteDown()
    {
        var (templates, _) = Create();

        var plan = await templates.CreateForestJobAsync("corp.example");
        Assert.Equal("corp.example", plan.forestName);
        Assert.Equal("generated-secret", plan.dSRMPassword);
        Assert.Equal(new[] { typeof(forestRecoveryActionConfig), typeof(forestHealthCheckActionConfig) }, plan.actions.Select(a => a.GetType()));

        var standby = await templates.CreateStandbyForestJobAsync("corp.example");
        Assert.Equal(new[]
        {
            typeof(prepareStandbyForestActionConfig), typeof(azureDeploymentActionConfig), typeof(standbyForestRecoveryActionConfig),
            typeof(forestHealthCheckActionConfig), typeof(recoverySiteShutdownActionConfig), typeof(standbyForestRecoveryCompletionActionConfig)
        }, standby.actions.Select(a => a.GetType()));

        await Assert.ThrowsAsync<ServiceManager.Common.Contracts.Exceptions.NotFoundException>(() => templates.CreateForestJobAsync(""));
    }

    [Fact]
    public async Task EachRecoveryMethod_GetsItsExecutor_WhoseStepsRunInOrder()
    {
        var (templates, _) = Create();

        var inPlace = (await templates.CreateRestoreSystemJobAsync(controllerRecoveryMethod.restoreFromBackup)).actions.Select(a => a.GetType()).ToList();
        // The controller is isolated after the restore, and the isolation is lifted only after AD is up and the RID pool raised.
        Assert.True(inPlace.IndexOf(typeof(inPlaceRestoreActionConfig)) < inPlace.IndexOf(typeof(enableIsolationActionConfig)));
        Assert.True(inPlace.IndexOf(typeof(enableIsolationActionConfig)) < inPlace.IndexOf(typeof(waitActiveDirectoryActionConfig)));
        Assert.True(inPlace.IndexOf(typeof(raiseRidPoolActionConfig)) < inPlace.IndexOf(typeof(disableIsolationActionConfig)));
        Assert.Equal(typeof(postRestoreActionConfig), inPlace.Last());

        // The clean-OS executor's steps carry the stages other controllers wait for: it starts preparing the
        // restore, is isolated while restoring and becomes available (isolation lifted) before its last stage.
        var cleanOs = (await templates.CreateRestoreSystemJobAsync(controllerRecoveryMethod.restoreToCleanOS)).actions.OfType<workflowActionConfig>().ToList();
        Assert.Equal(recoveryStage.restorePreparation, cleanOs.First(a => a.recoveryStage != recoveryStage.none).recoveryStage);
        Assert.Equal(recoveryStage.restore, cleanOs.OfType<enableIsolationActionConfig>().Single().recoveryStage);
        Assert.Equal(recoveryStage.availability, cleanOs.OfType<disableIsolationActionConfig>().Single().recoveryStage);
        Assert.Equal(recoveryStage.finalization, cleanOs.OfType<initialReplicationActionConfig>().Single().recoveryStage);
        // Its stages follow one another: the wait for AD after the AD restart belongs to the restart's stage.
        var stages = cleanOs.Select(a => a.recoveryStage).Where(s => s != recoveryStage.none).ToList();
        Assert.Equal(stages.OrderBy(s => s), stages);

        Assert.Null(await templates.CreateRestoreSystemJobAsync(controllerRecoveryMethod.none));
    }

    [Fact]
    public async Task TheBackupPlan_RunsDailyAt3_Encrypted_AndItsHostJobsBackUpToTheGivenStorages()
    {
        var (templates, systemJobs) = Create();

        var plan = await templates.CreateMasterBackupJobAsync("Nightly DC backup");
        var schedule = Assert.IsType<dailySchedule>(plan.schedule);
        Assert.Equal(1, schedule.period);
        Assert.Equal(new Microsoft.OData.Edm.TimeOfDay(3, 0, 0, 0), schedule.startTime);
        Assert.True(plan.encrypt);
        Assert.Equal("generated-secret", plan.passphrase);
        Assert.Equal(new[] { typeof(agentDeploymentActionConfig), typeof(accessStoragesActionConfig), typeof(systemBackupActionConfig), typeof(uploadBackupActionConfig), typeof(localStorageRetentionActionConfig) },
            systemJobs.Single().actions.Select(a => a.GetType()));

        var host = new managedHost { id = "host-1", objectName = "dc01" };
        var storages = new[] { new softLink { id = "storage-1" } };
        var hostJob = await templates.CreateHostBackupJobAsync(host, storages);
        Assert.Same(storages, hostJob.actions.OfType<accessStoragesActionConfig>().Single().storages);
        Assert.Same(storages, hostJob.actions.OfType<localStorageRetentionActionConfig>().Single().storages);
        Assert.All(hostJob.actions.OfType<agentActionConfig>(), a => Assert.Equal("host-1", a.managedHost.id));
    }
}

/// <summary>
/// Backups added to a forest's recovery plan: each domain gets one controller restored to a clean OS, from its
/// best backup, and every other controller of the domain, with a backup or discovered, is promoted next to it.
/// </summary>
public class RecoveryPlanSettingsTests
{
    private static backupSet Backup(string host, string domain, bool dns = false) =>
        new backupSet { id = "backups/" + host, hostName = host, domainName = domain, forestName = "corp.example", isDNS = dns };

    private static DomainController Controller(string name, string domain) => new DomainController { Name = name, DomainName = domain };

    /// <summary>Adds the backups to a plan that holds the existing settings; returns the settings created, in order.</summary>
    private static async Task<List<(string, controllerRecoveryMethod)>> AddAsync(forestRecoveryDCSettings[] existing, backupSet[] backups,
        planPopulationMethod discovery, params Domain[] domains)
    {
        var created = new List<(string, controllerRecoveryMethod)>();
        var requests = FakeOf<IRequestService>.Create((m, a) => m.Name switch
        {
            nameof(IRequestService.GetAsync) => Task.FromResult(new forestRecoveryJob { id = "plan-1" }),
            nameof(IRequestService.TryGetAsync) => Task.FromResult(backups.Single(b => b.id == (string?)a[0])),
            nameof(IRequestService.SearchAllAsync) => Task.FromResult(existing.ToList()),
            _ => null
        });
        var metadata = FakeOf<IBackupMetadata>.Create((m, a) => m.Name switch
        {
            nameof(IBackupMetadata.GetForestInfoAsync) => Task.FromResult(new Forest { Name = "corp.example", Domains = domains }),
            nameof(IBackupMetadata.GetControllerInfo) => Controller(((backupSet)a[0]!).hostName, ((backupSet)a[0]!).domainName),
            _ => null
        });
        var controllers = FakeOf<IDomainControllerService>.Create((m, a) =>
        {
            if (m.Name == nameof(IDomainControllerService.GetPlanControllerSettingsAsync))
            {
                return Task.FromResult<IEnumerable<forestRecoveryDCSettings>>(Array.Empty<forestRecoveryDCSettings>());
            }
            if (m.Name != nameof(IDomainControllerService.CreateForestRecoverySettingsAsync))
            {
                return null;
            }
            var (dc, method) = ((DomainController)a[0]!, (controllerRecoveryMethod)a[1]!);
            created.Add((dc.Name, method));
            return Task.FromResult(new forestRecoveryDCSettings { name = dc.Name, domainName = dc.DomainName, recoveryMethod = method });
        });
        var service = new ServiceManager.ForestRecovery.ForestJobsService(LogManager.GetLogger(typeof(RecoveryPlanSettingsTests)), metadata, null!,
            controllers, requests, null!, null!, null!, null!, null!);

        await service.AddForestSettingsAsync("plan-1", backups.Select(b => new softLink { objectPath = b.id }), discovery);
        return created;
    }

    [Fact]
    public async Task BackupsOfANewDomain_RestoreTheBestOneToACleanOS_AndPromoteEachOtherOnce()
    {
        var created = await AddAsync(Array.Empty<forestRecoveryDCSettings>(),
            new[] { Backup("dc01", "corp.example"), Backup("dc02", "corp.example", dns: true) }, planPopulationMethod.selectedBackups);

        Assert.Equal(new[] { ("dc02", controllerRecoveryMethod.restoreToCleanOS), ("dc01", controllerRecoveryMethod.promoteADFromBackup) }, created);
    }

    [Fact]
    public async Task DiscoveredControllers_OfADomainWithoutACleanOSController_GetOne_AndADomainWithOneGetsNoSecond()
    {
        var cleanOs = new forestRecoveryDCSettings { name = "dc01", domainName = "corp.example", recoveryMethod = controllerRecoveryMethod.restoreToCleanOS };

        var created = await AddAsync(new[] { cleanOs }, new[] { Backup("dc02", "corp.example") }, planPopulationMethod.allControllers,
            new Domain("corp.example", true) { Controllers = new[] { Controller("dc01", "corp.example"), Controller("dc02", "corp.example"), Controller("dc03", "corp.example") } },
            new Domain("emea.corp.example", false) { Controllers = new[] { Controller("dc10", "emea.corp.example"), Controller("dc11", "emea.corp.example") } });

        Assert.Equal(new[]
        {
            ("dc02", controllerRecoveryMethod.promoteADFromBackup), ("dc03", controllerRecoveryMethod.promoteADFromBackup),
            ("dc10", controllerRecoveryMethod.restoreToCleanOS), ("dc11", controllerRecoveryMethod.promoteADFromBackup)
        }, created);
    }
}

/// <summary>
/// A domain controller installed from a backup's media waits, in its recovery step, until the restored
/// controllers of its domain have reached the stage that step awaits (the media-install plan awaits the
/// stage where the restored controllers are available again).
/// </summary>
public class RecoveryStageWaitTests
{
    private static async Task<actionResult> WaitAsync(RecoveryItemState[] sources, CancellationToken cancellationToken,
        recoveryStage awaitedStage = recoveryStage.availability)
    {
        var settings = new forestRecoveryDCSettings { name = "dc02", domainName = "corp.example" };
        var item = FakeOf<IRecoveryWorkflowItem>.Create((m, a) => m.Name switch
        {
            "get_Method" => controllerRecoveryMethod.promoteADFromBackup,
            "get_Settings" => settings,
            _ => null
        });
        var workflow = FakeOf<IRecoveryWorkflow>.Create((m, a) => m.Name switch
        {
            nameof(IRecoveryWorkflow.GetCurrentItemAsync) => Task.FromResult(item),
            nameof(IRecoveryWorkflow.GetItemStatesAsync) when (string?)a[0] == "corp.example" => Task.FromResult<IEnumerable<RecoveryItemState>>(sources),
            _ => null
        });
        var factory = FakeOf<IRecoveryWorkflowFactory>.Create((m, a) => m.Name == nameof(IRecoveryWorkflowFactory.GetAsync) ? Task.FromResult(workflow) : null);
        var config = new waitRecoveryStageActionConfig { workflowId = "plan-1", awaitedStage = awaitedStage };
        var jobContext = FakeOf<IJobContext>.Create((m, a) => null);
        var context = FakeOf<IJobActionContext>.Create((m, a) => m.Name switch
        {
            nameof(IJobActionContext.GetConfig) => config,
            "get_JobContext" => jobContext,
            "get_CancellationToken" => cancellationToken,
            _ => null
        });
        return await new WaitStageAction(LogManager.GetLogger(typeof(RecoveryStageWaitTests)), factory, null!, null!).ExecuteAsync(context);
    }

    [Fact]
    public async Task AMediaInstalledController_GoesOnOnceEveryRestoredSourceIsAvailableOrFailed_AndWaitsWhileOneIsBehind()
    {
        var available = new RecoveryItemState { LastCompletedStage = recoveryStage.finalization, ExecutionResult = executionResult.success };
        var failed = new RecoveryItemState { LastCompletedStage = recoveryStage.restore, ExecutionResult = executionResult.failure };
        var result = await WaitAsync(new[] { available, failed }, CancellationToken.None);
        Assert.Equal(executionResult.success, result.executionResult);

        var stillConfiguring = new RecoveryItemState { LastCompletedStage = recoveryStage.configuring, ExecutionResult = executionResult.none };
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WaitAsync(new[] { available, stillConfiguring }, cancel.Token));
    }

    [Fact]
    public async Task AMediaInstalledController_WaitingForAStageOtherThanAvailability_GoesOn()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        var result = await WaitAsync(Array.Empty<RecoveryItemState>(), cancel.Token, recoveryStage.restore);

        Assert.Equal(executionResult.success, result.executionResult);
    }
}

/// <summary>
/// An Azure recovery site is deployed from a template whose parameters come from the site's settings; the
/// parameters and the deployment's outputs use the template form { "name": { "value": ... } }.
/// </summary>
public class AzureRecoverySiteTemplateTests
{
    [Fact]
    public void DeploymentParameters_AreWrittenInTemplateForm_AndOutputsAreReadBack()
    {
        var parameters = new ServiceManager.Cloud.DeploymentParams
        {
            region = "westeurope",
            uniqueResourcePrefix = "cvx01",
            vnetIpRange = "10.10.0.0/16",
            deployBastion = true,
            adminUserName = "siteadmin",
            virtualMachines = new[]
            {
                new ServiceManager.Cloud.VMDescriptor
                {
                    name = "dc01", size = "Standard_B2ms", ipAddress = "10.10.1.4",
                    allocationMethod = ServiceManager.Cloud.VMDescriptor.IPAllocationMethod.Static,
                    image = new ServiceManager.Cloud.VMImageDescriptor { publisher = "MicrosoftWindowsServer", offer = "WindowsServer", sku = "2019-Datacenter", version = "latest" }
                }
            }
        };

        var json = Newtonsoft.Json.Linq.JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(parameters));

        Assert.Equal("westeurope", (string?)json["region"]!["value"]);
        Assert.True((bool)json["deployBastion"]!["value"]!);
        var vm = json["virtualMachines"]!["value"]![0]!;
        Assert.Equal("dc01", (string?)vm["name"]);
        // The template passes the method on as the NIC's private IP allocation, which takes the name.
        Assert.Equal("Static", (string?)vm["allocationMethod"]);
        Assert.Equal("2019-Datacenter", (string?)vm["image"]!["sku"]);

        var site = new ServiceManager.Schema.Contracts.Models.Configuration.cloudRecoverySite
        {
            deploymentResult = "{ \"relayConnectionString\": { \"type\": \"String\", \"value\": \"Endpoint=sb://127.0.0.1/\" }, \"virtualMachines\": { \"type\": \"Array\", \"value\": [\"dc01\"] } }"
        };
        var output = ServiceManager.Cloud.RecoverySiteExtention.GetDeploymentOutput(site);
        Assert.Equal("Endpoint=sb://127.0.0.1/", output.relayConnectionString);
        Assert.Equal(new[] { "dc01" }, output.virtualMachines);
        Assert.Null(ServiceManager.Cloud.RecoverySiteExtention.GetDeploymentOutput(new ServiceManager.Schema.Contracts.Models.Configuration.cloudRecoverySite()));
    }
}

/// <summary>
/// A standby plan's deployed recovery sites, read through the request service, which orders them as the
/// query asks.
/// </summary>
public class RecoverySiteServiceTests
{
    private static readonly cloudRecoverySite[] Sites = { Site("site-1", 1), Site("site-3", 3), Site("site-2", 2) };

    private static cloudRecoverySite Site(string name, int day)
    {
        var site = new cloudRecoverySite { name = name, lastDeployedDateTime = new DateTime(2026, 12, day) };
        site.Set("createdDateTime", new DateTime(2026, 12, day));
        site.Set("objectPath", "sites/" + name);
        return site;
    }

    private static List<cloudRecoverySite> Ordered(object? options)
    {
        var order = ((IEnumerable<QueryOption>)options!).OfType<OrderOption>().Single().Value!.Split(' ');
        var ordered = Sites.OrderBy(s => s.Get<DateTime>(order[0]));
        return (order[1] == "DESC" ? ordered.Reverse() : ordered).ToList();
    }

    [Fact]
    public async Task ThePlansLastSite_IsTheOneDeployedLast()
    {
        var requests = FakeOf<IRequestService>.Create((m, a) => m.Name == nameof(IRequestService.SearchFirstAsync) ? Task.FromResult(Ordered(a[2]).First()) : null);

        var last = await new RecoverySiteService(LogManager.GetLogger(typeof(RecoverySiteServiceTests)), requests).GetLastSiteAsync("plan-1");

        Assert.Equal("site-3", last.name);
    }

    [Fact]
    public async Task KeepingTwoSites_KeepsTheNewestTwo_AndDeletesTheOldest()
    {
        var deleted = new List<string>();
        var requests = FakeOf<IRequestService>.Create((m, a) =>
        {
            if (m.Name == nameof(IRequestService.ExecuteActionAsync))
            {
                deleted.Add((string)a[0]!);
            }
            return m.Name == nameof(IRequestService.SearchAllAsync) ? Task.FromResult(Ordered(a[2])) : null;
        });

        await new RecoverySiteService(LogManager.GetLogger(typeof(RecoverySiteServiceTests)), requests)
            .RetainSitesAsync("plan-1", 2, FakeOf<IActionMessages>.Create((m, a) => null));

        Assert.Equal(new[] { GraphPath.Build("sites/site-1", "cyverex.graph.delete") }, deleted);
    }
}
