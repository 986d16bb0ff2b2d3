/*
 * Creates and maintains Active Directory backup jobs and forest recovery plans, stored as graph
 * objects and reached through the request service. Each plan is created from a template, then
 * filled with one settings object per domain controller, built from backup metadata and backup
 * lookups. Each domain gets a clean-OS controller chosen by DNS role, FSMO role count and backup
 * recency, and its other controllers are promoted or removed. After the settings exist, missing
 * DNS client addresses are filled in from one main clean-OS controller. When filling a newly
 * created plan fails, the plan is deleted and the original exception is rethrown; standby plans
 * also get recovery site settings and default DNS forwarders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;
using Extensions = Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using System.Runtime.ExceptionServices;
using Cyverex.ServiceManager.ForestRecovery;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery;

/// <summary>
/// Also runs as an initialization task: PostInitializeAsync asks the templates to create the system
/// jobs.
/// </summary>
public class ForestJobsService : IForestJobsService, IInitializationTask
{
    /// <summary>
    /// Used in two cases: when a backup job gets a cloud storage that uses the web API and no local
    /// file storage is given, and when an existing backup job has a blank local path.
    /// </summary>
    public static readonly string DEFAULT_LOCAL_BACKUP_PATH = "%ProgramData%\\Cyverex Software\\Guardian\\Backups";

    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IBackupStorageService backupStorageService;
    /// <summary>
    /// Finds a controller's latest network-storage backup before or after a point in time, by
    /// controller name.
    /// </summary>
    private readonly IForestBackupLookup forestBackupLookup;
    /// <summary>
    /// Supplies forest, domain and controller metadata, looked up either by forest name and time or
    /// from a backup set.
    /// </summary>
    private readonly IBackupMetadata backupMetadata;
    private readonly IDomainControllerService controllerService;
    private readonly IForestJobsTemplates forestJobsTemplates;
    private readonly IMessageLogger messageLogger;
    private readonly ICloudDeploymentService _cloudDeploymentService;
    private readonly IQueryFactory queryFactory;

    public ForestJobsService(
        ILog logger,
        IBackupMetadata backupMetadata,
        IForestJobsTemplates forestJobsTemplates,
        IDomainControllerService controllerService,
        IRequestService requestService,
        IBackupStorageService backupStorageService,
        IForestBackupLookup forestBackupLookup,
        ICloudDeploymentService cloudDeploymentService,
        IQueryFactory queryFactory,
        IMessageLogger messageLogger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.backupStorageService = backupStorageService;
        this.backupMetadata = backupMetadata;
        this.controllerService = controllerService;
        this.forestJobsTemplates = forestJobsTemplates;
        this.forestBackupLookup = forestBackupLookup;
        this.messageLogger = messageLogger;
        this.queryFactory = queryFactory;
        _cloudDeploymentService = cloudDeploymentService;
    }

    /// <summary>
    /// Creates the job from the template, sets a local backup path if needed, logs the initial
    /// verification message and links every storage to the job. Any failure is logged as a warning
    /// and rethrown.
    /// </summary>
    public async Task<job> CreateMasterBackupJobAsync(string jobName, IEnumerable<networkStorage> storages)
    {
        try
        {
            var domainControllersBackupJob = await forestJobsTemplates.CreateMasterBackupJobAsync(jobName);

            // Both checks enumerate the caller's sequence. For example, one cloud web-API storage
            // with no localFileStorage entry gives the job the default local path.
            if (storages.Any(a => a.cloudStorage && a.useWebApi))
            {
                if (!storages.Any(a => a.GetObjectType() == "cyverex.graph.localFileStorage"))
                {
                    await PatchLocalBackupPathAsync(domainControllersBackupJob, DEFAULT_LOCAL_BACKUP_PATH);
                }
            }

            // The message is written only when the template job has a verification record id; see
            // CreateVerificationMessageAsync.
            await CreateVerificationMessageAsync(domainControllersBackupJob.lastVerificationRecordId, domainControllersBackupJob,
                Messages.Forest_BackupPlanInitialMessage);

            // With no storages given, the default storage is used and is created if none exists.
            // If even that yields null, the job is returned with no storage linked.
            if (storages.Any() == false)
            {
                var defaultStorage = await GetDefaultNetworkStorageAsync();
                if (defaultStorage != null)
                {
                    // Append returns a new sequence and leaves the old one as it was, so the
                    // result must be assigned back for the loop below to see it.
                    storages = storages.Append(defaultStorage);
                }
            }

            foreach (var store in storages)
            {
                await backupStorageService.LinkNetworkStorageAsync(store, domainControllersBackupJob.id);
            }

            return domainControllersBackupJob;
        }
        catch (Exception e)
        {
            logger.Warn("Failed to create a DC backup job.", e);
            throw;
        }
    }

    /// <summary>
    /// Builds a standby plan. The forest must have metadata with at least one domain. Recovery site
    /// settings are created for the subscription and linked to the job, controller settings are
    /// filled from backups newer than the plan's validity window, and default DNS forwarders are
    /// added for the subscription type.
    /// </summary>
    public async Task<job> CreateStandbyForestRecoveryJobAsync(string forestName, bool oneDcPerDomain,
        softLink subscriptionLink)
    {
        if (string.IsNullOrEmpty(forestName))
        {
            throw new BadRequestException(Errors.Forest_InvalidForestName);
        }

        // No point in time is passed here, unlike CreateForestRecoveryJobAsync, which asks for the
        // forest as of a given time.
        var forest = await backupMetadata.GetForestInfoAsync(forestName, null);

        // A null Domains list also counts as no metadata, because the null-conditional result is
        // then not true.
        if (forest == null || forest.Domains?.Any() != true)
        {
            throw new NotFoundException(Errors.Forest_NoMetadata, forestName);
        }


        // The job is created before the try block, so a failure during creation needs no cleanup.
        // Every failure after this point deletes the job.
        var forestRecoveryJob = await CreateForestStandbyJobAsync(forest.Name);

        try
        {
            var settings = await  _cloudDeploymentService.CreateRecoverySiteSettings(subscriptionLink, 
                forest.Name, forestRecoveryJob.id);

            // The link goes from the job's recoverySiteSettings navigation property, under the
            // standby job type segment, to the new settings object.
            await requestService.LinkAsync(
                GraphPath.Build(GraphExtension.GetObjectPath(forestRecoveryJob), "cyverex.graph.standbyForestRecoveryJob", "recoverySiteSettings"),
                GraphExtension.GetObjectPath(settings));

            // Backups must be newer than the validity window. For example, with backupValidity =
            // 7, only backups completed after now minus 7 days are taken, and standbyPlan = true
            // makes the lookup use the after-point search.
            await PopulateControllerSettingsAsync(forestRecoveryJob, forest, oneDcPerDomain,
                 DateTime.UtcNow - TimeSpan.FromDays(forestRecoveryJob.backupValidity), true);

            // The object type is taken from the first source that gives one: the link's own
            // linkType, then the type of the last segment of the parsed object path, then the
            // link's object type.
            string linkType = subscriptionLink.linkType ??
                              this.queryFactory.CreatePath(subscriptionLink.objectPath).LastSegment.EdmType
                                  .FullTypeName() ?? subscriptionLink.GetObjectType();
            await AddDefaultSiteForwarders(forestRecoveryJob.id, linkType);
        }
        catch (Exception e)
        {
            await TryDeleteJobAsync(forestRecoveryJob, e);
            throw;
        }

        return forestRecoveryJob;
    }

    /// <summary>
    /// Merges the default forwarders for the object type into every restoreFromBackupFRDCSettings
    /// of the job; other settings types are left alone. If there are no defaults, nothing is read
    /// or written.
    /// </summary>
    public async Task AddDefaultSiteForwarders(string jobId, string objectType)
    {
        IEnumerable<string> forwarders = _cloudDeploymentService.GetDefaultForwarders(objectType);
        if (forwarders != null && forwarders.Any())
        {
            IEnumerable<forestRecoveryDCSettings> settings = await controllerService.GetPlanControllerSettingsAsync(jobId);
            foreach (var restoreFromBackupFRDCSettings in settings.OfType<restoreFromBackupFRDCSettings>())
            {
                GraphObject patch = new GraphObject();
                IEnumerable<string> custom = restoreFromBackupFRDCSettings.customDnsForwarders;
                patch.Set("customDnsForwarders",
                    (custom ?? Enumerable.Empty<string>()).Concat(forwarders)
                    .Distinct().ToArray(), false);
                await requestService.UpdateAsync(restoreFromBackupFRDCSettings.objectPath, patch, true, ExecutionFlow.Bypass);
            }

        }
    }

    /// <summary>
    /// Builds a point-in-time plan. It uses the forest metadata as of pointInTime and the latest
    /// backups before it. Every domain must have at least one such backup, otherwise
    /// PopulateControllerSettingsAsync throws and the job is deleted.
    /// </summary>
    public async Task<job> CreateForestRecoveryJobAsync(string forestName, DateTime pointInTime, bool oneDcPerDomain)
    {
        if (String.IsNullOrEmpty(forestName))
            throw new BadRequestException(Errors.Forest_InvalidForestName);

        var forest = await backupMetadata.GetForestInfoAsync(forestName, pointInTime);

        if (forest == null || forest.Domains?.Any() != true)
        {
            throw new NotFoundException(Errors.Forest_NoMetadata, forestName);
        }

        var forestRecoveryJob = await CreateForestJobAsync(forest.Name);

        try
        {
            await PopulateControllerSettingsAsync(forestRecoveryJob, forest, oneDcPerDomain, pointInTime, false);
        }
        catch (Exception e)
        {
            await TryDeleteJobAsync(forestRecoveryJob, e);
            throw;
        }

        return forestRecoveryJob;
    }

    /// <summary>
    /// Returns the backup with the largest metadata: the plain metadata length when present,
    /// otherwise the compressed length. For example, A with 100 bytes of plain metadata and B with
    /// only 300 bytes of compressed metadata gives B. If no backup has either kind of metadata, the
    /// result is null.
    /// </summary>
    private backupSet GetAnyBackupMaxByMetadataSize(IEnumerable<backupSet> backups)
    {
        return backups
            .Where(a => a.metadata != null || a.compressedMetadata != null)
            .MaxBy(a => a.metadata?.Length ?? a.compressedMetadata?.Length);
    }

    /// <summary>
    /// Builds a plan from backups the user selected, then, depending on discoveryKind, adds the
    /// forest's other controllers. The selection must resolve to at least one backup, one forest
    /// and one backup per host. The plan is created only after these checks, and is deleted if
    /// anything later fails.
    /// </summary>
    public async Task<job> CreateCustomForestRecoveryJobAsync(IEnumerable<softLink> backups,
        planPopulationMethod discoveryKind)
    {
        if (backups == null || !backups.Any())
            throw new BadRequestException(Errors.Forest_CreatePlanNoBackups);

        // Duplicate links are removed by object path and the rest are fetched concurrently. Links
        // that resolve to nothing come back as null and are dropped, so they do not fail the
        // request.
        var foundBackups = (await Task.WhenAll(backups.DistinctBy(a => a.objectPath)
                .Select(a => requestService.TryGetAsync<backupSet>(a.objectPath, flow: ExecutionFlow.Allow))))
            .Where(a => a != null)
            .ToArray();

        var dcs = foundBackups;

        if (dcs == null || !dcs.Any())
            throw new BadRequestException(Errors.Forest_CreatePlanNoBackups);

        // A null forest name counts as a separate value here, so mixing null and named forests is
        // also rejected.
        if (foundBackups.Select(a => a.forestName).Distinct().Count() > 1)
            throw new BadRequestException(Errors.Forest_PlanHasSeveralForests);

        // Two different backup sets of the same host are rejected, even though their object paths
        // differ. For example, two backups of DC1 give the message the count 2 and the host DC1.
        var cloning = foundBackups
            .GroupBy(a => a.hostName)
            .Where(a => a.Count() > 1)
            .FirstOrDefault();

        if (cloning != null)
        {
            throw new BadRequestException(string.Format(Errors.Forest_SeveralDCBackups, cloning.Count(), cloning.Key));
        }

        // Forest and domain topology come from the single backup carrying the most metadata, not
        // from every selected backup.
        var firstBackup = GetAnyBackupMaxByMetadataSize(foundBackups);

        var forestInfo = await backupMetadata.GetForestInfoAsync(firstBackup);
        var forestRecoveryJob = await CreateForestJobAsync(forestInfo.Name);

        try
        {
            var allSettings = new List<forestRecoveryDCSettings>();

            //Check new DCs backups, if so create setting for them
            foreach (var domainBackups in foundBackups.GroupBy(a => a.domainName))
            {
                // With no preferred OS version, the ranking puts DNS backups first, then higher
                // FSMO role count, then the newest completion time.
                var cleanOsBackup = SelectCleanOSBackup(domainBackups, null);
                allSettings.Add(await CreateForestSettingAsync(cleanOsBackup, backupMetadata.GetControllerInfo(cleanOsBackup),
                    controllerRecoveryMethod.restoreToCleanOS, forestRecoveryJob));

                // The exclusion compares object references, so only the exact backup chosen for
                // clean OS is skipped and every other backup of the domain is promoted.
                foreach (var bd in domainBackups.Where(a => a != cleanOsBackup))
                {
                    allSettings.Add(await CreateForestSettingAsync(bd, backupMetadata.GetControllerInfo(bd),
                        controllerRecoveryMethod.promoteADFromBackup, forestRecoveryJob));
                }
            }

            // selectedBackups adds nothing more; domainsFromBackups adds controllers only from
            // domains named by the selected backups, compared without regard to case; any other
            // value adds controllers from every domain in the forest.
            if (discoveryKind != planPopulationMethod.selectedBackups)
            {
                var targetDomains = forestInfo.Domains;
                if (discoveryKind == planPopulationMethod.domainsFromBackups)
                {
                    var backupDomains = foundBackups.Select(a => a.domainName).Where(a => a != null).Distinct().ToArray();
                    targetDomains = targetDomains.Where(d => backupDomains.Contains(d.Name, StringComparer.OrdinalIgnoreCase))
                        .ToArray();
                }

                //Check discovered new DCs 
                foreach (var domain in targetDomains)
                {
                    foreach (var dc in domain.Controllers)
                    {
                        // The name match is case-sensitive, so a controller whose name differs
                        // only in case from an existing setting gets a second setting.
                        if (allSettings.Any(a =>
                                a.name == dc.Name) == false)
                        {
                            // does not contain in settings
                            controllerRecoveryMethod method = allSettings.Any(a =>
                                a.domainName.Equals(domain.Name, StringComparison.OrdinalIgnoreCase) &&
                                a.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS)
                                ? controllerRecoveryMethod.promoteADFromBackup
                                : controllerRecoveryMethod.restoreToCleanOS;

                            // The newest selected backup of the domain is borrowed for the
                            // discovered controller. If the domain has no selected backup, the
                            // setting is created with a null backup.
                            var bd = foundBackups.Where(a => a.domainName.Equals(domain.Name, StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(a => a.completionDateTime).FirstOrDefault();
                            allSettings.Add(await CreateForestSettingAsync(bd, dc, method, forestRecoveryJob));
                        }
                    }
                }
            }


            // When all target DC are empty try to set it to loopback or first controller when no loopback clients in forest
            await UpdateDnsClientAddressesAsync(allSettings);
            // The return is inside the try, so a failure while updating DNS addresses also deletes
            // the new job.
            return forestRecoveryJob;
        }
        catch (Exception ex)
        {
            await TryDeleteJobAsync(forestRecoveryJob, ex);
            throw;
        }
    }

    /// <summary>
    /// Changes one controller's recovery settings. Unless an explicit preferred DNS server was
    /// given or the controller is being removed, the DNS client addresses of the whole plan are
    /// then recomputed; this fills only settings that have no client DNS address yet.
    /// </summary>
    public async Task ChangeForestSettingsAsync(string settingsId, controllerRecoveryMethod newMethod, string targetUserName = null,
        string targetUserPassword = null, string dsrmPassword = null, dnsServerInstallationSettings dnsServerInstallation = dnsServerInstallationSettings.dontChange,
        string preferredDnsServer = null)
    {
        var setting = await controllerService.ChangeRecoverySettingsAsync(settingsId, newMethod, targetUserName, targetUserPassword,
            dsrmPassword, dnsServerInstallation, preferredDnsServer);

        if (string.IsNullOrEmpty(preferredDnsServer) && newMethod != controllerRecoveryMethod.removeDC)
        {
            var settings = await controllerService.GetPlanControllerSettingsAsync(setting.jobId);
            await UpdateDnsClientAddressesAsync(settings);
        }
    }


    /// <summary>
    /// Adds selected backups and, optionally, discovered controllers to an existing plan.
    /// Validation is the same as for a new plan, and the selection must also belong to the forest
    /// the plan already covers. On failure the plan is kept and the exception is logged and
    /// rethrown.
    /// </summary>
    public async Task AddForestSettingsAsync(string jobId, IEnumerable<softLink> backups, planPopulationMethod discoveryKind)
    {
        try
        {
            if (backups == null || !backups.Any())
                throw new BadRequestException(Errors.Forest_NoSettingsBackup);

            var job = await requestService.GetAsync<forestRecoveryJob>(
                GraphPath.Build(GraphPath.Jobs, jobId)
            );

            // Storage is expanded here because the cloud and web-API check at the end reads it
            // from each backup.
            var foundBackups = (await Task.WhenAll(backups.DistinctBy(a => a.objectPath)
                    .Select(a =>
                        requestService.TryGetAsync<backupSet>(a.objectPath, null,
                            new[] { new ExpandOption(nameof(backupSet.storage)) },
                            ExecutionFlow.Allow))))
                .Where(a => a != null)
                .ToArray();


            var dcs = foundBackups;

            if (dcs == null || !dcs.Any())
                throw new BadRequestException(Errors.Forest_NoSettingsBackup);

            if (foundBackups.Select(a => a.forestName).Distinct().Count() > 1)
                throw new BadRequestException(Errors.Forest_PlanHasSeveralForests);


            var cloning = foundBackups
                .GroupBy(a => a.hostName)
                .Where(a => a.Count() > 1)
                .FirstOrDefault();

            if (cloning != null)
            {
                throw new BadRequestException(string.Format(Errors.Forest_SeveralDCBackups, cloning.Count(), cloning.Key));
            }


            // All found backups share one forest name at this point, so the first one stands for
            // the whole selection.
            string selectedForest = (foundBackups).Select(a => a.forestName).FirstOrDefault();


            var existingSettings = await requestService.SearchAllAsync<forestRecoveryDCSettings>(
                GraphPath.Build(GraphPath.RecoveryPlans, jobId, "cyverex.graph.forestRecoveryJob", "controllers")
            );

            string existingForest =
                existingSettings.Select(a => a.forestName).FirstOrDefault();

            // The forest check applies only if the plan already has settings with a forest name;
            // an empty plan accepts any forest.
            if (!String.IsNullOrEmpty(existingForest) && selectedForest != existingForest)
            {
                throw new BadRequestException(string.Format(Errors.Forest_PlanHasAnotherForest, selectedForest, existingForest));
            }

            var firstBackup = GetAnyBackupMaxByMetadataSize(foundBackups);

            var forestInfo = await backupMetadata.GetForestInfoAsync(firstBackup);

            var created = new List<forestRecoveryDCSettings>();

            //Check new DCs backups, if so create setting for them
            foreach (var domainBackups in foundBackups.GroupBy(a => a.domainName))
            {
                // The domain match is an exact, case-sensitive comparison on the group key.
                forestRecoveryDCSettings cleanOsSettings = FindCleanOsSettings(existingSettings, domainBackups.Key); //Check if clean os already added

                foreach (var backup in domainBackups)
                {
                    // A host that already has a setting only gets the new backup assigned to it,
                    // and keeps its current recovery method.
                    forestRecoveryDCSettings existingSettingBackups =
                        existingSettings.FirstOrDefault(a =>
                            a.name ==
                            backup
                                .hostName); //forestRecoveryDCSettings with the same name present by dc host(Name or id, we use Name here).

                    // If assigned DC already present
                    if (existingSettingBackups != null)
                    {
                        await controllerService.AssignBackupAsync(existingSettingBackups.objectPath, backup);
                        continue;
                    }

                    // The clean-OS DC is created from the domain's best backup, which need not be
                    // the current one. The current backup is then promoted unless it is the
                    // clean-OS one, and later backups in the loop are promoted.
                    if (cleanOsSettings == null) // When plan does not have cleanOS for the domain
                    {
                        var controllerCleanOsBackup =
                            SelectCleanOSBackup(domainBackups, null); //cleanOS for the same domain.
                        cleanOsSettings = await CreateForestSettingAsync(controllerCleanOsBackup,
                            backupMetadata.GetControllerInfo(controllerCleanOsBackup),
                            controllerRecoveryMethod.restoreToCleanOS, job);

                        created.Add(cleanOsSettings);
                    }
                    // For example, take domain backups A (best clean-OS candidate) and B. If A
                    // comes first, A becomes clean OS and is not promoted, and B is promoted. If B
                    // comes first, A becomes clean OS and B is promoted, and when A comes up the
                    // names match so nothing more is added.
                    if (cleanOsSettings.name != backup.hostName)
                    {
                        created.Add(await CreateForestSettingAsync(backup, backupMetadata.GetControllerInfo(backup),
                            controllerRecoveryMethod.promoteADFromBackup, job));
                    }
                }
            }

            if (discoveryKind != planPopulationMethod.selectedBackups)
            {
                var targetDomains = forestInfo.Domains;
                if (discoveryKind == planPopulationMethod.domainsFromBackups)
                {
                    var backupDomains = foundBackups.Select(a => a.domainName).Where(a => a != null).Distinct().ToArray();
                    targetDomains = targetDomains.Where(d => backupDomains.Any(bd => bd.Equals(d.Name, StringComparison.OrdinalIgnoreCase)))
                        .ToArray();
                }

                //Check discovered new DCs 
                foreach (var domain in targetDomains)
                {
                    foreach (var dc in domain.Controllers)
                    {
                        // A discovered controller is skipped if its exact name is in either the
                        // settings created in this call or the plan's earlier settings.
                        if (created.Any(a => a.name == dc.Name) == false && existingSettings.Any(a => a.name == dc.Name) == false)
                        {
                            // does not contain in settings
                            controllerRecoveryMethod method = controllerRecoveryMethod.promoteADFromBackup;
                            // Here the clean-OS role is given only when neither the newly created
                            // settings nor the existing settings hold a clean-OS DC for the domain.
                            if (FindCleanOsSettings(created, domain.Name) == null && FindCleanOsSettings(existingSettings, domain.Name) == null) //check for clean os
                            {
                                method = controllerRecoveryMethod.restoreToCleanOS;
                            }

                            var bd = foundBackups
                                .Where(a => a.domainName.Equals(domain.Name, StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(a => a.completionDateTime)
                                .FirstOrDefault();
                            created.Add(await CreateForestSettingAsync(bd, dc, method, job));
                        }
                    }
                }
            }

            // The settings are reloaded from the service so that the DNS pass sees both the
            // earlier and the newly created settings of the plan.
            var settings = await controllerService.GetPlanControllerSettingsAsync(jobId);
            await UpdateDnsClientAddressesAsync(settings);

            // If any selected backup sits on a cloud storage that uses the web API, the plan's
            // local backup path is set to the default, replacing any value already there. The
            // patch carries only that property.
            if (foundBackups.Any(
                    a => a.storage != null && a.storage.Get<bool>("cloudStorage") && a.storage.Get<bool>("useWebApi")))
            {
                job.localBackupPath = DEFAULT_LOCAL_BACKUP_PATH;
                var forestRecoveryJob = new forestRecoveryJob { localBackupPath = job.localBackupPath };

                await requestService.UpdateNoResponseAsync(job.GetObjectPath(), forestRecoveryJob);
            }
        }
        catch (Exception e)
        {
            logger.Warn("Failed to update a recovery plan.", e);
            throw;
        }
    }

    public Task<job> CreateMasterControllerRecoveryJobAsync()
    {
        return forestJobsTemplates.CreateMasterControllerRecoveryJobAsync();
    }

    /// <summary>
    /// Reads the plan's deployed recovery-site machines and maps each controller's former address
    /// to the internal IP of the machine deployed for it. The resulting map is then applied to
    /// every controller setting of the plan.
    /// </summary>
    public async Task UpdateRecoverySiteAsync(string jobId)
    {
        var forestJob = await requestService.GetAsync<forestRecoveryJob>(
            GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.forestRecoveryJob"),
            null,
            new[] { new ExpandOption(nameof(forestRecoveryJob.recoverySite)) }
        );

        var recoverySite = forestJob.recoverySite;
        var subscription = await requestService.GetAsync<cloudSubscription>(
            recoverySite.objectPath,
            null,
            new[] { new ExpandOption(nameof(cloudRecoverySite.subscription)) }
        );

        if (recoverySite?.deployedMachines?.Any() == true)
        {
            Dictionary<string, string> hostMap = new Dictionary<string, string>();
            // Machines are keyed by original controller name, using a case-sensitive match. Two
            // machines with the same original name make ToDictionary throw.
            var machines = recoverySite.deployedMachines.Where(a => String.IsNullOrEmpty(a.originalDcName) == false)
                .ToDictionary(a => a.originalDcName, a => a);
            var dcSettings = await controllerService.GetPlanControllerSettingsAsync(forestJob.id);
            foreach (var dcSetting in dcSettings)
            {
                // Only settings that bring a controller back are mapped; settings with any other
                // method add nothing to the map.
                if (dcSetting.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS ||
                    dcSetting.recoveryMethod == controllerRecoveryMethod.promoteADFromBackup ||
                    dcSetting.recoveryMethod == controllerRecoveryMethod.restoreFromBackup ||
                    dcSetting.recoveryMethod == controllerRecoveryMethod.promoteAD)
                {
                    machines.TryGetValue(dcSetting.name, out var vm);
                    if (vm == null)
                    {
                        logger.Warn("No target Azure VM matched DC " + dcSetting.name);
                        continue;
                    }

                    // Network needed to map DC to the azure virtual machine
                    var targetIp = vm.internalIpAddresses?.FirstOrDefault();

                    // Old DC address to be updated from
                    var originalHostName = dcSetting.originalIpAddress ?? dcSetting.targetHostName;
                    if (IPAddress.TryParse(dcSetting.originalIpAddress, out var ip))
                    {
                        originalHostName = ip.ToString();
                    }
                    else if (IPAddress.TryParse(dcSetting.targetHostName, out ip))
                    {
                        originalHostName = ip.ToString();
                    }

                    logger.Info($"Updating target host for DC {dcSetting.name} Previous: {originalHostName} Azure VM: {vm.name}");

                    // No entry is added for an empty source or for a source already equal to the
                    // new IP. If two controllers share a source, TryAdd keeps the first mapping.
                    if (!String.IsNullOrEmpty(originalHostName) && targetIp != originalHostName)
                        hostMap.TryAdd(originalHostName, targetIp);
                }
            }

            // Every settings object receives the full map, not only the entry for its own
            // controller.
            foreach (var planSettings in dcSettings)
            {
                await controllerService.MapHostAsync(planSettings.id, hostMap);
            }
        }
    }

    /// <summary>
    /// Only applies to jobs reachable under the domainControllersBackupJob type path. A missing job
    /// is ignored. A blank or whitespace-only local path is replaced with the default, and a
    /// warning verification message is logged.
    /// </summary>
    public async Task UpdateDefaultLocalBackupPathAsync(string jobId)
    {
        var forestRecoveryJobTypePath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob");
        var job = await requestService.TryGetAsync<domainControllersBackupJob>(forestRecoveryJobTypePath);
        if (job != null)
        {
            if (string.IsNullOrWhiteSpace(job.Get<string>("localBackupPath")))
            {
                await PatchLocalBackupPathAsync(job, DEFAULT_LOCAL_BACKUP_PATH);
                await CreateVerificationMessageAsync(job.lastVerificationRecordId, job, Messages.Forest_BackupPlanConfigureLocalStorage, severity.warning);
            }
        }
    }

    /// <summary>
    /// The in-memory job is updated too, so later code in the same call, such as the verification
    /// message, sees the new path.
    /// </summary>
    private async Task PatchLocalBackupPathAsync(domainControllersBackupJob job, string localBackupPath)
    {
        job.localBackupPath = localBackupPath;
        GraphObject patch = new GraphObject();
        patch.Set("localBackupPath", localBackupPath, false);
        await requestService.UpdateNoResponseAsync(job.objectPath, patch);
    }

    /// <summary>
    /// Refreshes the backups of a standby plan's restoreFromBackupFRDCSettings, one domain at a
    /// time. Each controller takes its own newest backup after pointInTime if one exists. Otherwise
    /// a clean-OS controller takes the best clean-OS backup for its OS, and then any controller
    /// takes an OS-compatible backup, then any backup of the domain.
    /// </summary>
    public async Task<IEnumerable<ControllerSettingsBackup>> UpdateStandbyPlanBackupsAsync(string jobId, DateTime pointInTime)
    {
        var result = new List<ControllerSettingsBackup>();
        var settings = await controllerService.GetPlanControllerSettingsAsync(jobId);
        var groups = settings.OfType<restoreFromBackupFRDCSettings>().GroupBy(a => a.domainName);
        foreach (var domainGroup in groups)
        {
            var domainBackups = await Task.WhenAll(domainGroup
                .Select(a => forestBackupLookup.GetLatestBackupAfterPointAsync(a.name, storageType.network, pointInTime)));

            // Results are keyed by backup host name and matched against setting names. Two results
            // with the same host name make ToDictionary throw.
            var domainBackupsLookup = domainBackups.Where(a => a != null)
                .ToDictionary(a => a.hostName, a => a);
            foreach (var dcSettings in domainGroup)
            {
                // The currently assigned backup is read so that the record can tell whether the
                // selection differs from it.
                var latestBackup = await controllerService.GetSettingsBackupAsync(dcSettings.objectPath);

                var selectedBackup = new ControllerSettingsBackup
                {
                    Settings = dcSettings,
                    Previous = latestBackup,
                };

                domainBackupsLookup.TryGetValue(dcSettings.name, out var backup);

                if (backup != null)
                {
                    selectedBackup.Selected = backup;
                }
                else
                {
                    // Applies only when the controller has no backup of its own; the fallbacks
                    // below run only while Selected is still null.
                    if (dcSettings.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS)  //When DC has own clean os  CleanOS(reinstall new ip)
                    {
                        selectedBackup.Selected = SelectCleanOSBackup(domainBackupsLookup.Values, dcSettings.originalOsVersion);
                    }

                    selectedBackup.Selected ??=
                        domainBackupsLookup.Values.Where(a => a.IsCompatible(dcSettings.originalOsVersion))
                            .FirstOrDefault();

                    selectedBackup.Selected ??= domainBackupsLookup.Values
                        .FirstOrDefault();
                }

                // A backup is assigned only when the record reports a change. Every record is
                // returned, changed or not.
                if (selectedBackup.IsChanged)
                {
                    await controllerService.AssignBackupAsync(dcSettings.objectPath, selectedBackup.Selected);
                }

                result.Add(selectedBackup);
            }
        }

        return result;
    }

    /// <summary>
    /// Picks the backup that a clean-OS controller should be restored from. With a preferred OS
    /// version, only compatible DNS backups are ranked, by FSMO role count and then recency. If
    /// none qualify, or there is no preference, all non-null backups are ranked with DNS first. For
    /// example, A (DNS, 2 roles), B (DNS, 5 roles) and C (no DNS, 5 roles) gives B.
    /// </summary>
    private backupSet SelectCleanOSBackup(IEnumerable<backupSet> backups, string preferredOsVersion)
    {
        backupSet selected = null;
        if (preferredOsVersion != null)
        {
            selected =
                backups
                    .Where(a => a != null && a.isDNS)
                    .Where(a => a.IsCompatible(preferredOsVersion))
                    .OrderByDescending(a => backupMetadata.GetControllerInfo(a)?.FsmoRoleCount)
                    .ThenByDescending(a => a.completionDateTime)
                    .FirstOrDefault();
        }

        // Booleans sort true first in descending order. A missing controller record makes the FSMO
        // count null, which sorts last.
        return selected ?? backups
            .Where(a => a != null)
            .OrderByDescending(a => a.isDNS)
            .ThenByDescending(a => backupMetadata.GetControllerInfo(a)?.FsmoRoleCount)
            .ThenByDescending(a => a.completionDateTime)
            .FirstOrDefault();
    }

    /// <summary>
    /// Used when a domain has no backup at all. It prefers DNS controllers with more FSMO roles,
    /// and ties keep the metadata order because LINQ ordering is stable.
    /// </summary>
    private DomainController SelectCleanOSController(IEnumerable<DomainController> dcs)
    {
        return dcs.Where(a => a != null)
            .OrderByDescending(a => a.IsDNS)
            .ThenByDescending(a => a.FsmoRoleCount).FirstOrDefault();
    }


    /// <summary>
    /// Works in two passes. The first looks up a backup for every controller of every domain; the
    /// second creates settings domain by domain: one clean-OS controller, and the rest removed or
    /// promoted depending on oneDcPerDomain and backup availability. DNS client addresses are then
    /// filled in.
    /// </summary>
    private async Task PopulateControllerSettingsAsync(forestRecoveryJob job,
        Forest forestInfo, bool oneDcPerDomain, DateTime pointInTime, bool standbyPlan)
    {
        var backupLookup = new Dictionary<Domain, Dictionary<DomainController, backupSet>>();

        foreach (Domain domain in forestInfo.Domains)
        {
            var controllerLookup = new Dictionary<DomainController, backupSet>();

            if (domain?.Controllers?.Any() == true)
            {
                foreach (DomainController dc in domain?.Controllers)
                {
                    backupSet backup;
                    // Standby plans look for the newest backup after the point in time; recovery
                    // plans look for the latest backup before it.
                    if (standbyPlan == true)
                    {
                        backup = await forestBackupLookup.GetLatestBackupAfterPointAsync(dc.Name, storageType.network,
                            pointInTime);
                    }
                    else
                    {
                        backup = await forestBackupLookup.GetLatestBackupBeforePointAsync(dc.Name, storageType.network,
                            pointInTime);
                    }


                    controllerLookup.TryAdd(dc, backup);
                }
            }
            else
            {
                logger.Warn("No controllers meta for domain " + domain.Name);
            }

            if (standbyPlan == false)
            {
                //Domain should have backups
                if (controllerLookup.All(a => a.Value == null))
                {
                    throw new NotFoundException(Errors.Forest_NoDomainBackupPointInTime, domain.Name);
                }
            }


            backupLookup.TryAdd(domain, controllerLookup);
        }

        var allSettings = new List<forestRecoveryDCSettings>();

        // Build settings for clean os backups first
        foreach (Domain domain in forestInfo.Domains.OrderByDescending(a => a.IsRoot))
        {
            backupLookup.TryGetValue(domain, out var controllerLookup);
            if (controllerLookup == null)
            {
                controllerLookup = new Dictionary<DomainController, backupSet>();
            }

            // Null only when no controller of the domain has a backup, which a recovery plan has
            // already rejected above.
            var cleanOsBackup = SelectCleanOSBackup(controllerLookup.Values, null);


            DomainController cleanOsDc;
            if (cleanOsBackup == null)
            {
                // With no backup, the clean-OS controller is chosen from metadata and its setting
                // carries a null backup.
                cleanOsDc = SelectCleanOSController(domain.Controllers);
            }
            else
            {
                // The controller is found by the reference of its chosen backup.
                var item = controllerLookup
                    .FirstOrDefault(a => a.Value == cleanOsBackup);
                cleanOsDc = item.Key;
            }

            foreach (DomainController dc in domain.Controllers)
            {
                controllerLookup.TryGetValue(dc, out var dcBackup);

                if (cleanOsDc == dc)
                {
                    //Clean os for DC
                    allSettings.Add(await CreateForestSettingAsync(cleanOsBackup, dc,
                        controllerRecoveryMethod.restoreToCleanOS, job));
                }
                else if (oneDcPerDomain)
                {
                    allSettings.Add(await CreateForestSettingAsync(null, dc,
                        controllerRecoveryMethod.removeDC, job));
                }
                else
                {
                    //When Controller has no backup
                    if (dcBackup == null)
                    {
                        // A controller without its own backup borrows one from the domain: first
                        // one compatible with its OS, then any non-null backup.
                        dcBackup = controllerLookup.Values.Where(a => a.IsCompatible(dc.OsVersion)).FirstOrDefault();

                        if (dcBackup == null)
                        {
                            dcBackup = controllerLookup.Values.FirstOrDefault(a => a != null); // any backup for domain
                        }
                    }

                    // Standby plans promote the controller even when no backup was found, so the
                    // setting is kept with a null backup; recovery plans remove it instead.
                    if (dcBackup != null || standbyPlan)
                    {
                        allSettings.Add(await CreateForestSettingAsync(dcBackup, dc,
                            controllerRecoveryMethod.promoteADFromBackup, job));
                    }
                    else
                    {
                        allSettings.Add(await CreateForestSettingAsync(null, dc,
                            controllerRecoveryMethod.removeDC, job));
                    }
                }
            }
        }

        
        // When all target DC are empty try to set it to loopback or first controller when no loopback clients in forest
        await UpdateDnsClientAddressesAsync(allSettings);
    }

    /// <summary>
    /// Picks the clean-OS setting whose address serves as the plan's main DNS server. Candidates
    /// need a target host IP, or failing that an original IP. The order of preference is: root
    /// domain with a loopback client DNS, any with loopback, root with an empty client DNS, then
    /// any with an empty one. Returns null if none match.
    /// </summary>
    private forestRecoveryDCSettings SelectMainRootCleanOS(IEnumerable<forestRecoveryDCSettings> planSettings)
    {
        // forest name
        string forestName = planSettings.Where(a => a.forestName != null)
            .Select(a => a.forestName).Distinct().FirstOrDefault();

        // The root domain is recognised by a domain name equal to the forest name, using a
        // case-sensitive match.
        var rootDcs = planSettings.Where(a =>
            a.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS &&
            !String.IsNullOrEmpty(a.GetTargetHostIP()));

        if (!rootDcs.Any())
        {
            rootDcs = planSettings.Where(a =>
                a.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS &&
                !String.IsNullOrEmpty(a.originalIpAddress));
        }

        // Treat original IP address as valid
        forestRecoveryDCSettings mainCleanOs = rootDcs.FirstOrDefault(a => a.domainName == forestName && a.HasLoopbackClientDnsIP()) ??
                                               rootDcs.FirstOrDefault(a => a.HasLoopbackClientDnsIP()) ?? rootDcs.FirstOrDefault(
                                                   a => a.domainName == forestName && a.HasEmptyClientDnsIP()) ?? rootDcs.FirstOrDefault(
                                                   a => a.HasEmptyClientDnsIP());
        return mainCleanOs;
    }

    private async Task UpdateDnsClientAddressesAsync(IEnumerable<forestRecoveryDCSettings> planSettings)
    {
        forestRecoveryDCSettings mainCleanOs = SelectMainRootCleanOS(
            planSettings);

        string mainDnsAddress = mainCleanOs?.GetTargetHostIP() ?? mainCleanOs?.originalIpAddress;
        if (String.IsNullOrEmpty(mainDnsAddress))
        {
            logger.Warn($"Unable to determine main client IP. Main clean OS: {mainCleanOs}");
        }

        foreach (forestRecoveryDCSettings dcSettings in planSettings.Where(a =>
                     a.recoveryMethod !=
                     controllerRecoveryMethod.removeDC))
        {
            if (dcSettings.GetClientDnsIP() == null)
            {
                var address = (dcSettings == mainCleanOs
                               || String.IsNullOrEmpty(mainDnsAddress)
                    ? "127.0.0.1"
                    : mainDnsAddress);

                // The change keeps the setting's recovery method and passes only the new preferred
                // DNS server.
                await controllerService.ChangeRecoverySettingsAsync(dcSettings.id, dcSettings.recoveryMethod, preferredDnsServer: address);
            }
        }
    }

    /// <summary>
    /// Returns the default storage, creating a default network storage when none exists.
    /// </summary>
    private async Task<networkStorage> GetDefaultNetworkStorageAsync()
    {
        var defaultStore = await backupStorageService.GetDefaultStorageAsync();

        if (defaultStore == null)
        {
            defaultStore = await backupStorageService.CreateDefaultNetworkStorageAsync();
        }

        return defaultStore;
    }

    /// <summary>
    /// Creates a local storage for the host and adds to it every enabled, non-temporary network
    /// storage. The template gets them all as soft links, so the filter reads "disabled eq false
    /// and type eq 'network' and temporary eq false".
    /// </summary>
    public async Task<job> CreateHostBackupJobAsync(managedHost host)
    {
        try
        {
            var localStore = await backupStorageService.CreateLocalStorageAsync(null, host.id, host.name, false);
            string defaultFilter = $"{nameof(networkStorage.disabled)} eq false and {nameof(networkStorage.type)} eq '{(storageType.network)}' and {nameof(networkStorage.temporary)} eq false";
            var storages = await requestService.SearchAllAsync(GraphPath.Storages, null, new QueryOption[] { new FilterOption(defaultFilter) });

            storages.Add(localStore);
            return await forestJobsTemplates.CreateHostBackupJobAsync(host, storages.Select(a => a.ToSoftLink()).ToArray());
        }
        catch (Exception e)
        {
            logger.Warn("Failed to create a DC backup job.", e);
            throw;
        }
    }

    /// <summary>
    /// Unlike the standby variant, a plain recovery plan gets its initial verification message
    /// here.
    /// </summary>
    private async Task<forestRecoveryJob> CreateForestJobAsync(string forestName)
    {
        var job = await forestJobsTemplates.CreateForestJobAsync(forestName);

        await CreateVerificationMessageAsync(job.lastVerificationRecordId, job, Messages.Forest_PlanInitialMessage);

        return job;
    }

    private async Task<standbyForestRecoveryJob> CreateForestStandbyJobAsync(string forestName)
    {
        var job = await forestJobsTemplates.CreateStandbyForestJobAsync(forestName);

        return job;
    }

    /// <summary>
    /// Logs nothing when the job has no verification record id. Each message is tagged with the
    /// Verification category.
    /// </summary>
    private async Task CreateVerificationMessageAsync(string lastVerificationRecordId, job job, string message,
        severity severity = severity.informational)
    {
        if (!string.IsNullOrEmpty(lastVerificationRecordId))
        {
            var objectCategories = new[]
            {
                new objectCategory { name = "Verification", value = "true" }
            };

            await messageLogger.LogMessageAsync(lastVerificationRecordId, null, null, job, severity, objectCategories, null, null, message: message);
        }
    }

    /// <summary>
    /// Best-effort cleanup: a failed delete is only logged, so callers can rethrow the original
    /// exception.
    /// </summary>
    private async Task TryDeleteJobAsync(job job, Exception reason)
    {
        logger.Warn("Deleting forest job " + job?.name + ". Reason: " + reason?.Message);
        try
        {
            await requestService.DeleteAsync(GraphExtension.GetObjectPath(job));
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to delete forest job " + job.name, ex);
        }
    }

    /// <summary>
    /// Returns the first clean-OS setting of the domain, or null. The domain match is exact and
    /// case-sensitive.
    /// </summary>
    internal static forestRecoveryDCSettings FindCleanOsSettings(IEnumerable<forestRecoveryDCSettings> collection, string domainName)
    {
        return collection.FirstOrDefault(a =>
            a.domainName == domainName &&
            a.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS);
    }

    /// <summary>
    /// The backup may be null, for removed controllers or for domains without a matching backup.
    /// </summary>
    private Task<forestRecoveryDCSettings> CreateForestSettingAsync(backupSet backup, DomainController dc,
        controllerRecoveryMethod method,
        forestRecoveryJob job)
    {
        return controllerService.CreateForestRecoverySettingsAsync(dc, method, job, backup);
    }

    public Task UpdateVerificationAsync(string jobId, executionResult executionResult)
    {
        var patch = new GraphObject();
        patch.Set("lastVerificationStatus", executionResult, false);
        return UpdatePlanAsync(jobId, patch);
    }

    /// <summary>
    /// The record id and the status are sent in one patch, so both are written by a single update.
    /// </summary>
    public Task UpdateVerificationAsync(string jobId, executionResult executionResult, string instanceId)
    {
        var patch = new GraphObject();
        patch.Set("lastVerificationRecordId", instanceId, true);
        patch.Set("lastVerificationStatus", executionResult, false);

        return UpdatePlanAsync(jobId, patch);
    }

    /// <summary>
    /// Errors are logged and swallowed, so callers of UpdateVerificationAsync complete normally
    /// even when the plan was not updated.
    /// </summary>
    private async Task UpdatePlanAsync(string jobId, GraphObject patch)
    {
        try
        {
            string forestRecoveryJobTypePath =
                GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.activeDirectoryRecoveryJob");

            await requestService.UpdateAsync(forestRecoveryJobTypePath, patch);
        }
        catch (Exception e)
        {
            logger.Error("Forest recovery plan update failed. Plan: " + jobId, e);
        }
    }

    /// <summary>
    /// Single quotes are doubled to escape them inside the filter literal. For example, a'b becomes
    /// 'a''b'. An empty name or a forest that is not found raises an error.
    /// </summary>
    private async Task<persistentForest> GetPersistentForestAsync(string forestName)
    {
        if (string.IsNullOrEmpty(forestName))
        {
            throw new BadRequestException(Errors.Forest_SelectPlanForest);
        }

        var persistentForest = await requestService.SearchFirstAsync<persistentForest>(
            GraphPath.BackupForests, null,
            new QueryOption[] { new FilterOption("name eq '" + forestName.Replace("'", "''") + "'") });
        if (persistentForest == null)
        {
            throw new NotFoundException(Errors.Forest_ForestNotFound, forestName);
        }

        return persistentForest;
    }

    /// <summary>
    /// Runs after initialization and makes sure the template system jobs exist.
    /// </summary>
    public async Task PostInitializeAsync()
    {
        await forestJobsTemplates.InitSystemJobsAsync();
    }
}
