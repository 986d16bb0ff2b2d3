/*
 * Builds the default backup job definitions for directory partitions and tenants, makes sure each
 * system has one stored job per applicable template, answers which properties those jobs back up
 * for a given entity type, and migrates stored jobs when the contract version rises. Each Allocate
 * method builds one template in memory under a fixed template id, and GetSystemTemplateJobsAsync
 * picks the applicable ones from the system's object type. A stored job belongs to a system when
 * its template id matches and the tenant or partition id in its first backup action's entity set
 * equals the system id. Supplementary templates carry their master's template id in masterJobId
 * until it is swapped for the real job id, so master jobs must exist first. Every write goes
 * through PatchJobAsync, which logs failures instead of throwing.
 */
using Ensure_That;
using log4net;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup.Policies;

/// <summary>
/// Default jobs provider.
/// </summary>
internal sealed class DefaultJobs : IDefaultBackupJobs, IContractUpgrader
{
    private readonly log4net.ILog logger;
    private readonly IRequestService requestService;
    private readonly IQueryFactory queryFactory;
    /// <summary>
    /// Resolves managed systems either by id or by a backup action's entity set path; both lookups
    /// are expected to return null when nothing matches.
    /// </summary>
    private readonly IManagementSystems managementSystems;
    /// <summary>
    /// Probes the entity sets of a tenant job during the consent check; one accessible path is
    /// enough to keep the job enabled.
    /// </summary>
    private readonly IAccessibilityChecker accessibilityChecker;
    /// <summary>
    /// Persists newly built jobs; existing jobs are only patched through requestService.
    /// </summary>
    private readonly IJobServices jobServices;
    /// <summary>
    /// Queried only by AllocateAzureJobAsync to decide which of the two role actions is enabled.
    /// </summary>
    private readonly ITenantService tenantService;

    /// <summary>
    /// 7 * 24 = 168 hours. It is written as reconciliationPeriod on change-tracked actions even
    /// though every action here sets performReconciliation to false.
    /// </summary>
    private const int defaultReconcilePeriod = 7 * 24; // hours -> 1 week
    /// <summary>
    /// Used as parallelismDegree on every discovery action; the Azure backup actions use 7 and the
    /// supplementary ones 3 instead.
    /// </summary>
    private const int defaultParallelismDegree = 3;

    #region Defaults
    /// <summary>
    /// The same static instance is assigned to every Azure job built, so it must not be changed on
    /// any one job object; a change would show up in every later template.
    /// </summary>
    private static readonly schedule officeBackupSchedule = new continuousSchedule
    {
        // run immediately
        nextRunDelay = 0
    };

    /// <summary>
    /// Shared by every directory job template; a nextRunDelay of 0 asks for the job to run straight
    /// away.
    /// </summary>
    private static readonly schedule directoryBackupSchedule = new continuousSchedule
    {
        // run immediately
        nextRunDelay = 0
    };

    /// <summary>
    /// Only the Teams template uses this cron schedule; the others use continuous schedules or none
    /// at all.
    /// </summary>
    private static readonly schedule teamsBackupSchedule = new customSchedule
    {
        // see https://en.wikipedia.org/wiki/Cron
        // every 10 minutes
        expression = "*/10 * * * *"
    };

    /// <summary>
    /// Shared by every Exchange job template, in the same way as the other static schedules.
    /// </summary>
    private static readonly schedule exoBackupSchedule = new continuousSchedule
    {
        // run immediately
        nextRunDelay = 0
    };
    #endregion

    /// <summary>
    /// Default jobs provider.
    /// </summary>
    public DefaultJobs(IRequestService requestService,
                       IQueryFactory queryFactory,
                       IJobServices jobServices,
                       IManagementSystems managementSystems,
                       IAccessibilityChecker accessibilityChecker,
                       ITenantService tenantService,
                       log4net.ILog logger)
    {
        // Dependencies are stored as given, with no null checks; a missing service only fails when
        // a method first uses it.
        this.requestService = requestService;
        this.queryFactory = queryFactory;
        this.managementSystems = managementSystems;
        this.accessibilityChecker = accessibilityChecker;
        this.jobServices = jobServices;
        this.tenantService = tenantService;
        this.logger = logger;
    }

    /// <inheritdoc />
    public Task DisableJobAsync(string jobId)
    {
        // Sends a partial object that carries only the disabled flag, so no other job property is
        // touched.
        logger.Info("Disabling job " + jobId);
        var detail = new GraphObject();
        detail.Set(nameof(job.disabled), true);
        // PatchJobAsync swallows errors, so this task completes normally even when the update
        // fails; the only trace is a warning in the log.
        return PatchJobAsync(jobId, detail, ExecutionFlow.Eventual);
    }

    /// <inheritdoc />
    public Task EnableJobAsync(string jobId)
    {
        // Mirror of DisableJobAsync. EnsureJobExistsAsync calls it to turn on an existing job
        // whose fresh template is enabled.
        logger.Info("Enabling job " + jobId);
        var detail = new GraphObject();
        detail.Set(nameof(job.disabled), false);
        return PatchJobAsync(jobId, detail, ExecutionFlow.Eventual);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<job>> FindExistingJobsAsync(GraphObject system, serviceType serviceType = serviceType.undefined)
    {
        // Returns the stored jobs of this system, one at most per template, limited to the
        // template ids of the requested service type. Example: a tenant queried with
        // serviceType.activeDirectory yields an empty list, because none of the tenant's five
        // template ids is in the AD id list.
        var jobs = new List<job>();
        // undefined means all six template ids; any service type other than the two mapped ones
        // gives an empty list, so the loop adds nothing.
        var templateIds = GetTemplateIds(serviceType);
        // Templates are built here only to learn which template ids apply. For a tenant that still
        // means a PIM lookup and consent checks for each job.
        var templateJobs = await GetSystemTemplateJobsAsync(system);
        foreach (var templateJob in templateJobs)
        {
            if (templateIds.Contains(templateJob.templateId))
            {
                // One search per template id; FindSystemJobAsync then keeps the first stored job
                // whose entity set points at this system.
                var systemJob = await FindSystemJobAsync(system.GetId(), templateJob.templateId);
                if (systemJob != null)
                {
                    jobs.Add(systemJob);
                }
            }
        }
        return jobs;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<BackupJobDetails>> GetBackupConfigsAsync(GraphObject system, IEdmEntityType objectType)
    {
        // Lists one BackupJobDetails entry per backup action of this system's jobs whose entity
        // set type is objectType or a base of it. An action on the users set therefore also
        // matches a type derived from user.
        var jobs = await FindExistingJobsAsync(system);
        // Covers both a null and an empty result, so callers always get a sequence, never null.
        if (jobs?.Any() != true)
        {
            return Enumerable.Empty<BackupJobDetails>();
        }

        var result = new List<BackupJobDetails>();
        foreach (var job in jobs)
        {
            // The filter parses each action's entity set through queryFactory to get its entity
            // type; actions with an empty entity set are dropped before parsing.
            var actions = GetBackupActions(job, objectType);
            if (actions.Any())
            {
                foreach (var action in actions)
                {
                    var jobDetails = new BackupJobDetails
                    {
                        Action = action,
                        EntityType = objectType,
                        JobId = job.id
                    };

                    result.Add(jobDetails);
                }
            }
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<BackupJobTemplateDetails>> GetBackupTemplateConfigsAsync(IEdmEntityType objectType)
    {
        // Describes the backup templates rather than stored jobs, so it works before any system
        // exists. Supplementary is true for templates that have a masterJobId, which in the shown
        // templates are the long and very long Azure ones.
        var result = new List<BackupJobTemplateDetails>();
        try
        {
            var system = GetFakeSystem(objectType);
            var jobs = await GetSystemTemplateJobsAsync(system);
            if (jobs != null && jobs.Any())
            {
                foreach (var jobTemplate in jobs)
                {
                    var actions = GetBackupActions(jobTemplate, objectType);
                    if (actions.Any())
                    {
                        // Emits one entry per matching action, so a type covered by both the main
                        // Azure job and a supplementary job gets one entry from each.
                        result.AddRange(actions.Select(a => new BackupJobTemplateDetails
                        {
                            Supplementary = !jobTemplate.masterJobId.IsEmpty(),
                            Selection = a.selectedProperties,
                            TemplateId = jobTemplate.templateId
                        }));
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure is logged and whatever was added before it is still returned, so the
            // list can be partial but is never null.
            this.logger.Warn($"Failed to get backup props selection for {objectType}", exception);
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<string[]> GetPropertySelectionAsync(GraphObject system, IEdmEntityType objectType)
    {
        // Merges the property selections of every template action that covers objectType. The
        // checks run in a fixed order: null when the system has no templates, then a lone "*" if
        // any action selects "*", then null if any action has no selection, otherwise the distinct
        // union.
        var jobs = await GetSystemTemplateJobsAsync(system);
        if (jobs?.Any() != true)
        {
            // Null here means the system type has no templates at all, not an empty selection.
            return null;
        }

        // This query is lazy and runs again for each Any below and for the final projection, so
        // entity set paths are parsed up to three times.
        var actions = jobs.SelectMany(a => GetBackupActions(a, objectType));

        // Example: for a mailbox type the Exchange mailbox action selects "*", so the result is
        // just "*" whatever other actions select.
        if (actions.Any(action => action.selectedProperties?.Any(a => a.Is("*")) == true))
        {
            return new[] { "*" };
        }

        // Example: the conditional access and Teams actions set no selectedProperties, so asking
        // about their entity types returns null rather than a list.
        if (actions.Any(action => action.selectedProperties == null
                               || action.selectedProperties.Length == 0))
        {
            return null;
        }

        // Example for users: the main Azure action lists the eight base entity fields plus user
        // fields, and the long and very long jobs add their va_ fields. Distinct keeps one copy of
        // shared fields such as id. When no action matches objectType at all, both checks above
        // fail and this returns an empty array.
        return actions.Where(action => action.selectedProperties != null)
                      .SelectMany(a => a.selectedProperties)
                      .Distinct()
                      .ToArray();
    }

    /// <inheritdoc />
    public async Task<string[]> GetPropertySelectionAsync(IEdmEntityType objectType)
    {
        try
        {
            var system = GetFakeSystem(objectType);
            return await GetPropertySelectionAsync(system, objectType);
        }
        catch (Exception exception)
        {
            // On failure an empty array is returned. A success can still return null, so callers
            // must handle both.
            this.logger.Warn($"Failed to get backup props selection for {objectType}", exception);
        }

        return Array.Empty<string>();
    }

    /// <inheritdoc />
    public async Task CreateSystemJobsAsync(GraphObject system)
    {
        // Makes sure the system has every job its templates call for. It creates missing jobs,
        // re-enables stored ones whose fresh template is enabled, and points supplementary jobs at
        // their master's real job id. One exception stops the remaining templates and is only
        // logged.
        try
        {
            logger.Info("Creating CDP jobs for system " + system?.GetName());
            var jobTemplates = await GetSystemTemplateJobsAsync(system);
            var systemJobs = new List<job>();

            // OrderBy on a bool puts false first, so templates without a masterJobId are handled
            // before supplementary ones. Their jobs are then already in systemJobs when a
            // supplementary template looks for its master.
            foreach (var jobTemplate in jobTemplates.OrderBy(a => !a.masterJobId.IsEmpty()))
            {
                string masterJobId = null;
                if (!jobTemplate.masterJobId.IsEmpty())
                {
                    // A supplementary template holds its master's template id. Example: the long
                    // running template holds the Azure template id, which matches the Azure job
                    // found or created earlier in this loop, and that job's id is returned.
                    masterJobId = systemJobs.FirstOrDefault(a => a.templateId.IsIdEqual(jobTemplate.masterJobId))?.id;
                    if (!masterJobId.IsEmpty())
                    {
                        // The template object is changed in place, so a newly created job stores
                        // the real master id.
                        jobTemplate.masterJobId = masterJobId;
                    }
                    else
                    {
                        // When no master was found, the template keeps the master's template id
                        // and is still passed to EnsureJobExistsAsync below.
                        logger.Warn("CDP master job was not found: " + jobTemplate.masterJobId);
                    }
                }

                // An existing job is returned as stored, apart from being enabled when needed; no
                // other template setting is applied to it.
                var job = await EnsureJobExistsAsync(jobTemplate, system.GetId());
                if (job != null)
                {
                    // Only true for supplementary jobs that were found with a different master id,
                    // such as one created before its master was recreated.
                    if (!masterJobId.IsEmpty() && !job.masterJobId.Is(masterJobId))
                    {
                        // A job object with only masterJobId set acts as a partial patch.
                        var patch = new job
                        {
                            masterJobId = masterJobId
                        };
                        await PatchJobAsync(job.id, patch, ExecutionFlow.Eventual);
                    }
                    // Only added after the job is found or created, so later supplementary
                    // templates can resolve this one as their master.
                    systemJobs.Add(job);
                }
            }
        }
        catch (Exception exception)
        {
            logger.Warn("Failed to create a default backup jobs. System: " + system.GetName(), exception);
        }
    }

    /// <inheritdoc />
    public async Task CheckDeleteConditionsAsync(string jobId)
    {
        // Blocks deleting a job that still resolves to a managed system, by throwing
        // BadRequestException with both names. It fetches only the fields needed, at priority. A
        // missing job, or one whose entity set matches no system, lets the call return normally.
        var selection = new string[] { "actions", "name" };
        var job = await requestService.TryGetAsync(GraphPath.Build(GraphPath.Jobs, jobId),
                                                   selection, null, ExecutionFlow.Priority);
        if (job != null)
        {
            // The system is resolved from the first backup action with a non-empty entity set, the
            // same rule used elsewhere to tie jobs to systems.
            var system = await TryGetJobSystemAsync(job);
            if (system != null)
            {
                throw new BadRequestException(Errors.Job_DeleteSystemReference.SafeFormat(job.GetName(), system.GetName()));
            }
        }
    }

    /// <inheritdoc />
    public async Task UpgradeAsync(int currentVersion, int newVersion)
    {
        // Each block runs when the stored contract version is below its threshold, in ascending
        // order. Example: upgrading from 370 runs the 372, 374, 383 and 384 steps, and from 383
        // only the 384 step. A new step needs a new threshold block appended in order.
        if (currentVersion < 327)
        {
            // Rebuilds the actions of stored AD jobs from the current template, keeping each
            // matching action's disabled flag.
            await UpgradeJobActionsAsync("754BB35F-A86E-4B9F-BE02-A4340D2CD20E");
        }

        if (currentVersion < 365)
        {
            // Copies the Teams template's retriable errors onto every action of stored Teams jobs.
            await UpgradeTeamsJobErrorsAsync();
        }

        if (currentVersion < 372)
        {
            // Targets and versions are updated first; then tenants missing the long running job
            // get one linked to their Azure job.
            await UpgradeJobTargetsAsync();
            await UpgradeAzueSupplementaryJobAsync("D22596B7-857D-4F85-8E1C-F10F50A3A1C6");
        }

        if (currentVersion < 374)
        {
            // Job names are refreshed before action names, and both rebuild names from the message
            // resources.
            await UpgradeJobNamesAsync();
            await UpgradeActionNamesAsync();
        }

        if (currentVersion < 383)
        {
            // Same supplementary promotion as above, for the very long running template.
            await UpgradeAzueSupplementaryJobAsync("25FC214E-0675-4F23-BEC2-96FCE5BB7B6D");
        }

        if (currentVersion < 384)
        {
            // Re-syncs the actions of stored jobs for all five tenant templates, one template
            // after another.
            await UpgradeJobActionsAsync(GetOfficeTemplateIds());
        }
    }

    private static IEnumerable<string> GetTemplateIds(serviceType serviceType)
    {
        // Maps a service type to the template ids FindExistingJobsAsync may return; an unmapped
        // type gives an empty sequence.
        return serviceType switch
        {
            serviceType.undefined => GetAllTemplateIds(),
            serviceType.activeDirectory => GetADTemplateIds(),
            serviceType.azureAD => GetOfficeTemplateIds(),
            _ => Enumerable.Empty<string>(),
        };
    }

    #region Private members

    private static IEnumerable<string> GetAllTemplateIds()
    {
        // Office ids first, then AD, copied into an array.
        return GetOfficeTemplateIds().Concat(GetADTemplateIds()).ToArray();
    }

    private static IEnumerable<string> GetADTemplateIds()
    {
        // The single directory template id; the same literal is repeated in the AD allocator, the
        // name lookup and the template dispatcher.
        return new string[] 
        {
            "754BB35F-A86E-4B9F-BE02-A4340D2CD20E" //Microsoft Active Directory, AD Change Collection Template
        };
    }

    private static IEnumerable<string> GetOfficeTemplateIds()
    {
        // The Azure id also serves as the masterJobId placeholder in both supplementary templates.
        return new string[]
        {
            "0C327A0A-6A77-46AC-A2EA-DC9A4A5BABCD", // Microsoft 365, Exchange Change Collection Template
            "01584AC9-3A53-4FCF-9D0B-7C6E56A5FA6B", // Microsoft 365, Teams Change Collection Template
            "F4FBE2EA-0D56-4DFC-8433-65DCE01C054E", // Microsoft 365, Azure Change Collection Template
            "D22596B7-857D-4F85-8E1C-F10F50A3A1C6", // Microsoft 365, Azure Change Collection Long Running Template
            "25FC214E-0675-4F23-BEC2-96FCE5BB7B6D"  // Microsoft 365, Azure Change Collection Very Long Running Template
        };
    }

    /// <summary>
    /// Chooses the templates from the system's object type. Partitions, domains and managed
    /// partitions get the single AD job. Tenants get Azure, long running, very long running, Teams
    /// and Exchange, in that order, so the master precedes its supplementary jobs. Any other type
    /// gets an empty list.
    /// </summary>
    private async Task<IEnumerable<job>> GetSystemTemplateJobsAsync(GraphObject system)
    {
        var jobs = new List<job>();
        // Id and name are read with null propagation, but GetObjectType is called on system
        // directly.
        var systemId = system?.GetId();
        var systemName = system?.GetName();
        var objectType = system.GetObjectType();
        if (objectType == "microsoft.ad.msAdPartition" || objectType == "microsoft.ad.msAdDomain" || objectType == "cyverex.graph.managedPartition")
        {
            // Each template is awaited in turn, so the tenant branch makes its PIM and consent
            // calls one after another.
            jobs.Add(await AllocateActiveDirectoryJobAsync(systemId, systemName));
        }
        else if (objectType == "microsoft.graph.msGraphTenant" || objectType == "cyverex.graph.managedTenant")
        {
            jobs.Add(await AllocateAzureJobAsync(systemId, systemName));
            jobs.Add(await AllocateAzureLongJobAsync(systemId, systemName));
            jobs.Add(await AllocateAzureVeryLongJobAsync(systemId, systemName));
            jobs.Add(await AllocateTeamsJobAsync(systemId, systemName));
            jobs.Add(await AllocateExoJobAsync(systemId, systemName));
        }
        
        return jobs;
    }
  
    /// <summary>
    /// Returns the first stored job of this template whose first parsable entity set names the
    /// system, or null. Jobs with no usable path are skipped, since GetFirstEntitySet logs and
    /// returns null for them.
    /// </summary>
    private async Task<job> FindSystemJobAsync(string systemId, string templateId)
    {
        var existing = await GetJobsByTemplateIdAsync(templateId);
        foreach(var job in existing)
        {
            var target = GetFirstEntitySet(job);
            if (target != null)
            {
                // Tenant paths give a tenant id, and directory paths fall back to the partition
                // id. IsIdEqual then compares it with the system id.
                string jobSystemId = target.GetTenantId() ?? target.GetPartitionId();
                if (systemId.IsIdEqual(jobSystemId))
                {
                    return job;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the stored job if there is one, otherwise creates it from the template. A stored job
    /// is never disabled here; it is only enabled when the fresh template is enabled, for example
    /// once consent has been granted.
    /// </summary>
    private async Task<job> EnsureJobExistsAsync(job jobTemplate, string systemId)
    {
        var existing = await FindSystemJobAsync(systemId, jobTemplate.templateId);
        if (existing != null)
        {
            if (existing.IsDisabled() && !jobTemplate.disabled)
            {

                await EnableJobAsync(existing.GetId());
            }
            return existing;
        }
        // The new job is saved as the template was built, including any masterJobId and disabled
        // value set by the caller.
        return await jobServices.CreateJobAsync(jobTemplate, false);
    }

    /// <summary>
    /// True only when there is a tenant id, the job has backup actions, and the consent check fails
    /// for their entity sets. A null tenant id or a job without actions counts as available.
    /// </summary>
    private async Task<bool> AreTargetsUnavailableAsync(string tenantId, job job)
    {
        if (tenantId == null || job?.actions == null)
        {
            return false;
        }

        var actions = GetBackupActions(job);
        if (actions?.Any() != true)
        {
            return false;
        }

        // All backup action entity sets are passed, and one accessible set is enough to count
        // consent as granted.
        return !await IsConsentGrantedAsync(tenantId, actions.Select(a =>  a.entitySet).ToArray());
    }

    /// <summary>
    /// Decides consent in this order. An empty tenant id or a missing tenant record grants it. A
    /// tenant state of error denies it. No paths grants it. Otherwise it is granted as soon as one
    /// path is accessible. Example: a tenant in a warning state where only the users set is
    /// reachable returns true.
    /// </summary>
    private async Task<bool> IsConsentGrantedAsync(string tenantId, params string[] paths)
    {
        if (tenantId.IsEmpty())
        {
            return true;
        }
        // A missing tenant record is read as no reason to deny, not as a failure.
        var validation = await requestService.TryGetAsync(GraphPath.Build(GraphPath.Tenants, tenantId));
        if (validation == null)
        {
            return true;
        }
        // Only an Error state denies consent. A missing state defaults to none, which does not
        // deny.
        if (validation.Get("state", severity.none) == severity.error)
        {
            return false;
        }

        if (paths == null || paths.Any() == false)
        {
            return true;
        }

        foreach (var path in paths)
        {
            // Paths are checked in order and the loop stops at the first accessible one.
            var accessible = await accessibilityChecker.CheckAsync(path);
            if (accessible.Accessible)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the directory template for one partition. The system is looked up to read forestId
    /// and distinguishedName. With an empty id or an unknown system, the domain style path is used
    /// and IsGpoPartition(null) returns true, so the group policy action is included.
    /// </summary>
    private async Task<job> AllocateActiveDirectoryJobAsync(string systemId, string systemName)
    {
        GraphObject system = null;
        if (!systemId.IsEmpty())
        {
            system = await managementSystems.TryGetSystemAsync(systemId);
        }

        // A forest id gives a forest/partition path; otherwise the path goes through the domains
        // collection with the partition id.
        var entitySet = GetAdEntitySet(systemId, system?.Get<string>("forestId"));
        var isGpoPartition = IsGpoPartition(system);

        // The same array is shared by every action of this job: up to five retries, 60 seconds
        // apart, for LDAP unavailable and timeout errors.
        var requestRetriableErrors = new[]
        {
            new retriableError
            {
                // nameof supplies the exception type's simple name, so renaming those classes
                // changes the stored value.
                type = nameof(LdapServerUnavailableException),
                retryCount = 5,
                retryDelay = 60 // 60 seconds
            },
            new retriableError
            {
                type = nameof(LdapTimeoutException),
                retryCount = 5,
                retryDelay = 60 // 60 seconds
            }
        };

        // version 3 is what UpgradeJobTargetsAsync copies onto stored AD jobs.
        var job = new activeDirectoryDataCollectionJob
        {
            name = GetJobNameByTemplate("754BB35F-A86E-4B9F-BE02-A4340D2CD20E", systemName),
            targetName = systemName,
            description = Messages.Backup_ActiveDirectoryJobDescription,
            templateId = "754BB35F-A86E-4B9F-BE02-A4340D2CD20E", //Microsoft Active Directory, AD Change Collection Template
            configured = true,
            schedule = directoryBackupSchedule,
            disabled = false,
            version = 3 // must be changed in case of any template update
        };

        var actions = new List<actionConfig>
        {
            new activeDirectoryBackupActionConfig
            {
                // Backs up directory objects with the memberOf link and all forward links. Change
                // tracking is also used on full syncs, and the action is critical and mandatory.
                name = Messages.Backup_ActiveDirectoryActionName,
                entitySet = entitySet,
                allForwardLinks = true,
                links = new string[]{ "memberOf" },
                enableChangeTracking = true,
                useChangeTrackingOnFullSync = true,
                performReconciliation = false,
                reconciliationPeriod = defaultReconcilePeriod,
                critical = true,
                disabled = false,
                mandatory = true,
                retriableErrors = requestRetriableErrors,
                version = 1
            }
        };

        // Skipped only for DNS zone and schema partitions, as decided by IsGpoPartition.
        if (isGpoPartition)
        {
            // Targets the group policy container type segment under the same entity set, filters
            // by object category and selects "*". Its own checkpoint name keeps it apart from the
            // main directory action.
            actions.Add(new groupPolicyBackupActionConfig
            {
                name = Messages.Backup_GroupPolicyActionName,
                entitySet = GraphPath.Build(entitySet, "microsoft.ad.groupPolicyContainer"),
                filter = "objectCategory eq 'groupPolicyContainer'",
                selectedProperties = new[] { "*" },
                allForwardLinks = true,
                links = null,
                enableChangeTracking = true,
                useChangeTrackingOnFullSync = true,
                performReconciliation = false,
                reconciliationPeriod = defaultReconcilePeriod,
                checkpointName = "GPO",
                critical = true,
                disabled = false,
                retriableErrors = requestRetriableErrors,
                version = 1
            });
        }

        // Discovery always comes last. That matters because UpgradeActionNamesAsync copies action
        // names by position.
        actions.Add(new discoveryActionConfig
        {
            name = Messages.Backup_DiscoveryActionName,
            retriableErrors = requestRetriableErrors,
            disabled = false,
            critical = true,
            parallelismDegree = defaultParallelismDegree, // this will limit parallelism of action group, so we need to limit
            version = 5,
            mandatory = true
        });
        // Actions are assigned after construction because the group policy action is optional. A
        // stored AD job therefore has two or three actions depending on the partition.
        job.actions = actions.ToArray();
        return job;
    }

    /// <summary>
    /// Builds the main tenant template: eleven backup actions plus discovery, each on a path under
    /// the tenant. Its enabled state comes from the consent check. The PIM flag makes exactly one
    /// of the directory roles and role definitions actions active.
    /// </summary>
    private async Task<microsoft365DataCollectionJob> AllocateAzureJobAsync(string tenantId, string tenantName)
    {
        // The PIM lookup is skipped for a null tenant id or one equal to Guid.Empty, which is the
        // id GetFakeSystem sets. Templates built without a real tenant therefore enable directory
        // roles and disable role definitions.
        var isPimEnabled = tenantId != null && (!tenantId.Is(Guid.Empty.ToString()) && await this.tenantService.IsPIMEnabledAsync(tenantId));
        var job = new microsoft365DataCollectionJob
        {
            name = GetJobNameByTemplate("F4FBE2EA-0D56-4DFC-8433-65DCE01C054E", tenantName),
            targetName = tenantName,
            description = Messages.Backup_AzureJobDescription,
            templateId = "F4FBE2EA-0D56-4DFC-8433-65DCE01C054E", //Microsoft 365, Azure Change Collection Template
            configured = true,
            version = 4, // must be changed in case of any template update
            actions = new actionConfig[]
            {
                new backupActionConfig
                {
                    // The first action targets the tenant entity itself. Like most actions here,
                    // its selection goes through GetBackupSelection, which adds the eight base
                    // entity fields to the listed ones. Actions that pass only "*" keep it
                    // unchanged, and the conditional access and named locations actions set no
                    // selection at all.
                    name =  Messages.Backup_TenantActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId),
                    links = new string[] { "azureResourcesAdministrators" },
                    selectedProperties = GetBackupSelection(new string[]
                    {
                        nameof(tenant.isPIMEnabled),
                        nameof(tenant.unifiedAuditLogEnabled),
                    }),
                    useHashing = true,
                    parallelismDegree = 7,
                    enableChangeTracking = false,
                    useChangeTrackingOnFullSync = false,
                    performReconciliation = false,
                    reconciliationPeriod = 0,
                    disabled = false,
                    critical = true,
                    version = 3
                },
                new backupActionConfig
                {
                    name = Messages.Backup_DomainsActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "domains"),
                    links = null,
                    selectedProperties = GetBackupSelection(new string[]{ "*" }),
                    useHashing = true,
                    parallelismDegree = 7,
                    enableChangeTracking = false,
                    useChangeTrackingOnFullSync = false,
                    performReconciliation = false,
                    reconciliationPeriod = 0,
                    disabled = false,
                    critical = true,
                    version = 3
                },
                new backupActionConfig
                {
                    name =  Messages.Backup_RolesActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "directoryRoles"),
                    links = new string[]{ "members"},
                    selectedProperties = GetBackupSelection(new string[]{ "description", "displayName", "roleTemplateId" }),
                    parallelismDegree = 7,
                    enableChangeTracking = true,
                    useChangeTrackingOnFullSync = true,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = isPimEnabled,
                    critical = true,
                    version = 6
                },
                new backupActionConfig
                {
                    name =  Messages.Backup_RoleDefinitionsActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "roleManagement/directory/roleDefinitions"),
                    selectedProperties = GetBackupSelection(new string[]{ "*" }),
                    useHashing = true,
                    parallelismDegree = 7,
                    enableChangeTracking = true,
                    useChangeTrackingOnFullSync = true,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = !isPimEnabled,
                    critical = true,
                    version = 3
                },
                 new backupActionConfig
                {
                    name = Messages.Backup_UsersActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users"),
                    links = new string[]{ "memberOf", nameof(user.manager) },
                    selectedProperties = GetBackupSelection(new string[]
                    {
                        nameof(user.accountEnabled),
                        nameof(user.ageGroup),
                        nameof(user.assignedLicenses),
                        nameof(user.assignedMS365Apps),
                        nameof(user.assignedMS365Licenses),
                        nameof(user.assignedPlans),
                        nameof(user.businessPhones),
                        nameof(user.city),
                        nameof(user.companyName),
                        nameof(user.consentProvidedForMinor),
                        nameof(user.country),
                        nameof(user.createdDateTime),
                        nameof(user.creationType),
                        nameof(user.customSecurityAttributes),
                        nameof(user.department),
                        nameof(user.deviceKeys),
                        nameof(user.displayName),
                        nameof(user.employeeHireDate),
                        nameof(user.employeeId),
                        nameof(user.employeeOrgData),
                        nameof(user.employeeType),
                        nameof(user.externalUserState),
                        nameof(user.externalUserStateChangeDateTime),
                        nameof(user.faxNumber),
                        nameof(user.givenName),
                        nameof(user.identities),
                        nameof(user.imAddresses),
                        nameof(user.infoCatalogs),
                        nameof(user.isManagementRestricted),
                        nameof(user.isResourceAccount),
                        nameof(user.jobTitle),
                        nameof(user.lastPasswordChangeDateTime),
                        nameof(user.legalAgeGroupClassification),
                        nameof(user.licenseAssignmentStates),
                        nameof(user.mail),
                        nameof(user.mailNickname),
                        nameof(user.mobilePhone),
                        nameof(user.officeLocation),
                        nameof(user.onPremisesDistinguishedName),
                        nameof(user.onPremisesDomainName),
                        nameof(user.onPremisesExtensionAttributes),
                        nameof(user.onPremisesImmutableId),
                        nameof(user.onPremisesLastSyncDateTime),
                        nameof(user.onPremisesProvisioningErrors),
                        nameof(user.onPremisesSamAccountName),
                        nameof(user.onPremisesSecurityIdentifier),
                        nameof(user.onPremisesSyncEnabled),
                        nameof(user.onPremisesUserPrincipalName),
                        nameof(user.otherMails),
                        nameof(user.passwordPolicies),
                        nameof(user.passwordProfile),
                        nameof(user.postalCode),
                        nameof(user.preferredDataLocation),
                        nameof(user.preferredLanguage),
                        nameof(user.proxyAddresses),
                        nameof(user.refreshTokensValidFromDateTime),
                        nameof(user.showInAddressList),
                        nameof(user.signInSessionsValidFromDateTime),
                        nameof(user.state),
                        nameof(user.streetAddress),
                        nameof(user.surname),
                        nameof(user.syncStatus),
                        nameof(user.usageLocation),
                        nameof(user.userPrincipalName),
                        nameof(user.userType)
                    }),
                    parallelismDegree = 7,
                    useChangeTrackingOnFullSync = false,
                    pageSize = 999,
                    enableChangeTracking = true,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = false,
                    critical = true,
                    version = 5
                },
                new backupActionConfig
                {
                    name =  Messages.Backup_GroupsActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "groups"),
                    links = new string[]{ nameof(group.members), nameof(group.owners), nameof(group.memberOf) },
                    selectedProperties = GetBackupSelection(new string[]
                    {
                        nameof(group.assignedLicenses),
                        nameof(group.assignedMS365Apps),
                        nameof(group.assignedMS365Licenses),
                        nameof(group.classification),
                        nameof(group.createdByAppId),
                        nameof(group.createdDateTime),
                        nameof(group.description),
                        nameof(group.displayName),
                        nameof(group.expirationDateTime),
                        nameof(group.groupTypes),
                        nameof(group.infoCatalogs),
                        nameof(group.isAssignableToRole),
                        nameof(group.isManagementRestricted),
                        nameof(group.licenseProcessingState),
                        nameof(group.mail),
                        nameof(group.mailEnabled),
                        nameof(group.mailNickname),
                        nameof(group.membershipRule),
                        nameof(group.membershipRuleProcessingState),
                        nameof(group.onPremisesDomainName),
                        nameof(group.onPremisesLastSyncDateTime),
                        nameof(group.onPremisesNetBiosName),
                        nameof(group.onPremisesProvisioningErrors),
                        nameof(group.onPremisesSamAccountName),
                        nameof(group.onPremisesSecurityIdentifier),
                        nameof(group.onPremisesSyncEnabled),
                        nameof(group.organizationId),
                        nameof(group.preferredDataLocation),
                        nameof(group.preferredLanguage),
                        nameof(group.proxyAddresses),
                        nameof(group.renewedDateTime),
                        nameof(group.resourceBehaviorOptions),
                        nameof(group.resourceProvisioningOptions),
                        nameof(group.securityEnabled),
                        nameof(group.securityIdentifier),
                        nameof(group.syncStatus),
                        nameof(group.teamsStatus),
                        nameof(group.theme),
                        nameof(group.visibility),
                        nameof(group.writebackConfiguration)
                    }),
                    enableChangeTracking = true,
                    parallelismDegree = 7,
                    pageSize = 999,
                    useChangeTrackingOnFullSync = false,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = false,
                    critical = true,
                    version = 4
                },
                new backupActionConfig
                {
                    name =  Messages.Backup_AdminUnitsActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "administrativeUnits"),
                    links = new string[]{ "members", "scopedRoleMembers"},
                    selectedProperties = GetBackupSelection(new string[]{ "description", "displayName", "isMemberManagementRestricted", "visibility" }),
                    parallelismDegree = 7,
                    enableChangeTracking = true,
                    useChangeTrackingOnFullSync = false,
                    pageSize = 999,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = false,
                    critical = true,
                    version = 5
                },
                new backupActionConfig
                {
                    name =  Messages.Backup_CapActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "conditionalAccess/policies"),
                    useHashing = true,
                    parallelismDegree = 7,
                    enableChangeTracking = false,
                    useChangeTrackingOnFullSync = false,
                    pageSize = 999,
                    performReconciliation = false,
                    critical = true,
                    disabled = false,
                    version = 4
                },
                new backupActionConfig
                {
                    name =  Messages.Backup_LocationsActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "conditionalAccess/namedLocations"),
                    useHashing = true,
                    enableChangeTracking = false,
                    parallelismDegree = 7,
                    useChangeTrackingOnFullSync = false,
                    pageSize = 999,
                    performReconciliation = false,
                    critical = true,
                    disabled = false,
                    version = 4
                },
                new backupActionConfig
                {
                    name =  Messages.Backup_AppRegistrationActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications"),
                    selectedProperties = GetBackupSelection(new string[]
                    {
                        nameof(application.api),
                        nameof(application.appId),
                        nameof(application.applicationTemplateId),
                        nameof(application.appRoles),
                        nameof(application.certification),
                        nameof(application.createdDateTime),
                        nameof(application.defaultRedirectUri),
                        nameof(application.description),
                        nameof(application.disabledByMicrosoftStatus),
                        nameof(application.displayName),
                        nameof(application.groupMembershipClaims),
                        nameof(application.identifierUris),
                        nameof(application.info),
                        nameof(application.isDeviceOnlyAuthSupported),
                        nameof(application.isFallbackPublicClient),
                        nameof(application.logo),
                        nameof(application.notes),
                        nameof(application.optionalClaims),
                        nameof(application.parentalControlSettings),
                        nameof(application.publisherDomain),
                        nameof(application.requestSignatureVerification),
                        nameof(application.requiredResourceAccess),
                        nameof(application.samlMetadataUrl),
                        nameof(application.serviceManagementReference),
                        nameof(application.servicePrincipalLockConfiguration),
                        nameof(application.signInAudience),
                        nameof(application.spa),
                        nameof(application.tags),
                        nameof(application.tokenEncryptionKeyId),
                        nameof(application.uniqueName),
                        nameof(application.verifiedPublisher),
                        nameof(application.windows),
                        nameof(application.va_requiredResourceAccess),
                        nameof(application.va_oauth2PermissionScopes),
                        nameof(application.va_acceptMappedClaims),
                        nameof(application.va_knownClientApplications),
                        nameof(application.va_preAuthorizedApplications),
                        nameof(application.va_requestedAccessTokenVersion)
                    }),
                    links = new string[] { nameof(application.owners) },
                    parallelismDegree = 7,
                    enableChangeTracking = true,
                    useChangeTrackingOnFullSync = true,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = false,
                    critical = true,
                    version = 8
                },
                new backupActionConfig
                {
                    name = Messages.Backup_ServicePrincipalAction,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals"),
                    selectedProperties = GetBackupSelection(new string[]
                    {
                        nameof(servicePrincipal.accountEnabled),
                        nameof(servicePrincipal.addIns),
                        nameof(servicePrincipal.alternativeNames),
                        nameof(servicePrincipal.appDescription),
                        nameof(servicePrincipal.appDisplayName),
                        nameof(servicePrincipal.appId),
                        nameof(servicePrincipal.applicationTemplateId),
                        nameof(servicePrincipal.appOwnerOrganizationId),
                        nameof(servicePrincipal.appRoleAssignmentRequired),
                        nameof(servicePrincipal.appRoles),
                        nameof(servicePrincipal.customSecurityAttributes),
                        nameof(servicePrincipal.description),
                        nameof(servicePrincipal.disabledByMicrosoftStatus),
                        nameof(servicePrincipal.displayName),
                        nameof(servicePrincipal.errorUrl),
                        nameof(servicePrincipal.homepage),
                        nameof(servicePrincipal.info),
                        nameof(servicePrincipal.keyCredentials),
                        nameof(servicePrincipal.loginUrl),
                        nameof(servicePrincipal.logoutUrl),
                        nameof(servicePrincipal.notes),
                        nameof(servicePrincipal.notificationEmailAddresses),
                        nameof(servicePrincipal.passwordCredentials),
                        nameof(servicePrincipal.preferredSingleSignOnMode),
                        nameof(servicePrincipal.preferredTokenSigningKeyEndDateTime),
                        nameof(servicePrincipal.preferredTokenSigningKeyThumbprint),
                        nameof(servicePrincipal.publishedPermissionScopes),
                        nameof(servicePrincipal.publisherName),
                        nameof(servicePrincipal.replyUrls),
                        nameof(servicePrincipal.samlMetadataUrl),
                        nameof(servicePrincipal.samlSingleSignOnSettings),
                        nameof(servicePrincipal.servicePrincipalNames),
                        nameof(servicePrincipal.servicePrincipalType),
                        nameof(servicePrincipal.signInAudience),
                        nameof(servicePrincipal.tags),
                        nameof(servicePrincipal.tokenEncryptionKeyId),
                        nameof(servicePrincipal.verifiedPublisher)
                    }),
                    links = new string[]{ nameof(servicePrincipal.owners), nameof(servicePrincipal.memberOf) },
                    parallelismDegree = 7,
                    enableChangeTracking = true,
                    useChangeTrackingOnFullSync = true,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = false,
                    critical = true,
                    version = 11
                },
                new discoveryActionConfig
                {
                    name =  Messages.Backup_DiscoveryActionName,
                    critical = true,
                    disabled = false,
                    parallelismDegree = defaultParallelismDegree, // this will limit parallelism of action group, so we need to limit
                    version = 1,
                    mandatory = true
                }
            },
            schedule = officeBackupSchedule
        };

        // Runs after the actions exist because the consent check reads this job's own entity sets.
        // The result overwrites the disabled flag, so an unreachable tenant gets a disabled
        // template.
        var disabled = await AreTargetsUnavailableAsync(tenantId, job);
        job.disabled = disabled;
        return job;
    }

    /// <summary>
    /// Builds the long running supplementary template: aux field selections for users, groups,
    /// applications and service principals, each under the "Long" checkpoint with parallelism 3. It
    /// is returned as microsoft365DataCollectionJob, so the auxiliary job type must derive from it.
    /// </summary>
    private async Task<microsoft365DataCollectionJob> AllocateAzureLongJobAsync(string tenantId, string tenantName)
    {
        // Only the users and groups actions get these retries; the applications and service
        // principals actions set none.
        var requestRetriableErrors = new[]
        {
            new retriableError
            {
                // Up to ten retries, ten seconds apart, when the request is throttled.
                type = nameof(TooManyRequestsException),
                retryCount = 10,
                retryDelay = 10 // 10 seconds
            }
        };

        var job = new microsoft365AuxiliaryCollectionJob
        {
            name = GetJobNameByTemplate("D22596B7-857D-4F85-8E1C-F10F50A3A1C6", tenantName),
            targetName = tenantName,
            description = Messages.Backup_AzureLongRunningJobDescription,
            templateId = "D22596B7-857D-4F85-8E1C-F10F50A3A1C6", //Microsoft 365, Azure Change Collection Long Running Template
            configured = true,
            masterJobId = "F4FBE2EA-0D56-4DFC-8433-65DCE01C054E",
            version = 2, // must be changed in case of any template update
            actions = new actionConfig[]
            {
                new backupActionConfig
                {
                    // GetAuxBackupSelection adds only id, managedSystemId, objectPath and
                    // objectType. Example: this users action selects those four plus
                    // va_appRoleAssignments.
                    name = Messages.Backup_UsersLongActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users"),
                    selectedProperties = GetAuxBackupSelection (new string[]
                    {
                        nameof(user.va_appRoleAssignments)
                    }),
                    useHashing = true,
                    requestRetriableErrors = requestRetriableErrors,
                    auxiliaryCollection = true,
                    checkpointName = "Long",
                    parallelismDegree = 3,
                    useChangeTrackingOnFullSync = false,
                    pageSize = 300,
                    enableChangeTracking = false,
                    performReconciliation = false,
                    reconciliationPeriod = 0,
                    disabled = false,
                    critical = true,
                    version = 1
                },
                new backupActionConfig
                {
                    name = Messages.Backup_GroupsLongActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "groups"),
                    selectedProperties = GetAuxBackupSelection (new string[]
                    {
                        nameof(group.va_appRoleAssignments)
                    }),
                    useHashing = true,
                    requestRetriableErrors = requestRetriableErrors,
                    auxiliaryCollection = true,
                    checkpointName = "Long",
                    parallelismDegree = 3,
                    useChangeTrackingOnFullSync = false,
                    pageSize = 300,
                    enableChangeTracking = false,
                    performReconciliation = false,
                    reconciliationPeriod = 0,
                    disabled = false,
                    critical = true,
                    version = 1
                },
                new backupActionConfig
                {
                    name = Messages.Backup_AppRegistratioLongActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications"),
                    selectedProperties = GetAuxBackupSelection (new string[]
                    {
                        nameof(application.publicClient),
                        nameof(application.web),
                        nameof(application.keyCredentials),
                        nameof(application.passwordCredentials)
                    }),
                    useHashing = true,
                    checkpointName = "Long",
                    links = new[] { nameof(application.federatedIdentityCredentials) },
                    auxiliaryCollection = true,
                    parallelismDegree = 3,
                    enableChangeTracking = false,
                    useChangeTrackingOnFullSync = true,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = false,
                    critical = true,
                    version = 2
                },
                new backupActionConfig
                {
                    name = Messages.Backup_ServicePrincipalLongAction,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals"),
                    selectedProperties = GetAuxBackupSelection (new string[]
                    {
                        nameof(servicePrincipal.va_permissionGrants),
                        nameof(servicePrincipal.va_appRoleAssignments)
                    }),
                    useHashing = true,
                    auxiliaryCollection = true,
                    checkpointName = "Long",
                    parallelismDegree = 3,
                    enableChangeTracking = false,
                    useChangeTrackingOnFullSync = true,
                    performReconciliation = false,
                    reconciliationPeriod = defaultReconcilePeriod,
                    disabled = false,
                    critical = true,
                    version = 1
                },
                new discoveryActionConfig
                {
                    name = Messages.Backup_DiscoveryActionName,
                    critical = true,
                    disabled = false,
                    parallelismDegree = defaultParallelismDegree,
                    version = 1,
                    mandatory = true
                }
            },
            schedule = null,
            categories = new objectCategory[]
            {
                new objectCategory
                {
                    // Paired with a null schedule; the category value is stored as given and
                    // nothing in this class reads it.
                    name = "run",
                    value = "Disabled"
                }
            }
        };

        // The consent result is computed the same way as for the main Azure job, from this job's
        // own entity sets.
        var disabled = await AreTargetsUnavailableAsync(tenantId, job);
        job.disabled = disabled;
        return job;
    }

    /// <summary>
    /// Builds the very long running supplementary template: one users action under the "VeryLong"
    /// checkpoint plus discovery, with the Azure template id as its masterJobId placeholder.
    /// </summary>
    private async Task<microsoft365DataCollectionJob> AllocateAzureVeryLongJobAsync(string tenantId, string tenantName)
    {
        var requestRetriableErrors = new[]
        {
            new retriableError
            {
                // Same throttling retry policy as the long running job, ten tries ten seconds
                // apart.
                type = nameof(TooManyRequestsException),
                retryCount = 10,
                retryDelay = 10 // 10 seconds
            }
        };

        var job = new microsoft365AuxiliaryCollectionJob
        {
            name = GetJobNameByTemplate("25FC214E-0675-4F23-BEC2-96FCE5BB7B6D", tenantName),
            targetName = tenantName,
            description = Messages.Backup_AzureVeryLongRunningJobDescription,
            templateId = "25FC214E-0675-4F23-BEC2-96FCE5BB7B6D", //Microsoft 365, Azure Change Collection Very Long Running Template
            configured = true,
            masterJobId = "F4FBE2EA-0D56-4DFC-8433-65DCE01C054E",
            version = 2, // must be changed in case of any template update
            actions = new actionConfig[]
            {
                new backupActionConfig
                {
                    // Selects the base aux fields plus the two authentication fields, for five
                    // properties in all.
                    name = Messages.Backup_UsersLongActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users"),
                    selectedProperties =GetAuxBackupSelection (new string[]
                    {
                        nameof(user.va_strongAuthenticationStatus),
                        nameof(user.va_authenticationMethods),
                    }),
                    useHashing = true,
                    requestRetriableErrors = requestRetriableErrors,
                    auxiliaryCollection = true,
                    checkpointName = "VeryLong",
                    parallelismDegree = 3,
                    useChangeTrackingOnFullSync = false,
                    pageSize = 300,
                    enableChangeTracking = false,
                    performReconciliation = false,
                    reconciliationPeriod = 0,
                    disabled = false,
                    critical = true,
                    version = 1
                },
                new discoveryActionConfig
                {
                    name = Messages.Backup_DiscoveryActionName,
                    critical = true,
                    disabled = false,
                    parallelismDegree = defaultParallelismDegree,
                    version = 1,
                    mandatory = true
                }
            },
            schedule = null,
            categories = new objectCategory[]
            {
                new objectCategory
                {
                    // Same category as the long running template, again with no schedule.
                    name = "run",
                    value = "Disabled"
                }
            }
        };

        var disabled = await AreTargetsUnavailableAsync(tenantId, job);
        job.disabled = disabled;
        return job;
    }

    /// <summary>
    /// The consent check is kept out of AllocateTeamsJob so UpgradeTeamsJobErrorsAsync can build
    /// the template synchronously, without a tenant.
    /// </summary>
    private async Task<microsoft365DataCollectionJob> AllocateTeamsJobAsync(string tenantId, string tenantName)
    {
        var job = AllocateTeamsJob(tenantId, tenantName);

        var disabled = await AreTargetsUnavailableAsync(tenantId, job);
        job.disabled = disabled;
        return job;
    }

    /// <summary>
    /// Builds the Teams template: a teams backup action with the channels link and no property
    /// selection, plus discovery, both with throttling retries, on the ten minute cron schedule.
    /// </summary>
    private microsoft365DataCollectionJob AllocateTeamsJob(string tenantId, string tenantName)
    {
        // UpgradeTeamsJobErrorsAsync copies this exact array onto stored jobs, reading it from the
        // first action, so it must stay on the teams action.
        var requestRetriableErrors = new[]
        {
            new retriableError
            {
                // Ten retries, ten seconds apart, for throttled requests.
                type = nameof(TooManyRequestsException),
                retryCount = 10,
                retryDelay = 10 // 10 seconds
            }
        };

        var job = new microsoft365DataCollectionJob
        {
            name = GetJobNameByTemplate("01584AC9-3A53-4FCF-9D0B-7C6E56A5FA6B", tenantName),
            targetName = tenantName,
            description = Messages.Backup_TeamsJobDescription,
            templateId = "01584AC9-3A53-4FCF-9D0B-7C6E56A5FA6B", //Microsoft 365, Teams Change Collection Template
            configured = true,
            version = 2, // must be changed in case of any template update
            actions = new actionConfig[]
            {
                new backupActionConfig
                {
                    // With no selectedProperties, GetPropertySelectionAsync returns null for
                    // entity types covered by this action.
                    name = Messages.Backup_TeamsActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "teams"),
                    useHashing = true,
                    links = new string[]{ "channels" },
                    enableChangeTracking = false,
                    performReconciliation = false,
                    critical = true,
                    disabled = false,
                    requestRetriableErrors = requestRetriableErrors,
                    version = 3
                },
                new discoveryActionConfig
                {
                    name = Messages.Backup_DiscoveryActionName,
                    critical = true,
                    disabled = false,
                    parallelismDegree = defaultParallelismDegree,
                    requestRetriableErrors = requestRetriableErrors,
                    version = 2,
                    mandatory = true
                }
            },
            schedule = teamsBackupSchedule
        };
        // disabled is left at its default here; only the async wrapper sets it from consent.
        return job;
    }

    /// <summary>
    /// Builds the Exchange template: one mailbox action selecting "*" plus discovery, on a
    /// continuous schedule, with its enabled state from consent.
    /// </summary>
    private async Task<job> AllocateExoJobAsync(string tenantId, string tenantName)
    {
        var job = new microsoft365DataCollectionJob
        {
            name = GetJobNameByTemplate("0C327A0A-6A77-46AC-A2EA-DC9A4A5BABCD", tenantName),
            targetName = tenantName,
            description = Messages.Backup_ExoJobDescription,
            templateId = "0C327A0A-6A77-46AC-A2EA-DC9A4A5BABCD", //Microsoft 365, Exchange Change Collection Template
            configured = true,
            version = 2, // must be changed in case of any template update
            actions = new actionConfig[]
            {
                new backupActionConfig
                {
                    // The path gets two segments after the tenant. "*" is assigned directly, which
                    // is the same value GetBackupSelection would return for it.
                    name = Messages.Backup_MailboxActionName,
                    entitySet = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "exchange", "mailbox"),
                    selectedProperties = new[] { "*" },
                    useHashing = true,
                    enableChangeTracking = false,
                    performReconciliation = false,
                    critical = true,
                    disabled = false,
                    version = 1
                },
                new discoveryActionConfig
                {
                    name =  Messages.Backup_DiscoveryActionName,
                    critical = true,
                    disabled = false,
                    parallelismDegree = defaultParallelismDegree,
                    version = 1,
                    mandatory = true
                }
            },
            schedule = exoBackupSchedule
        };

        // The same consent check as the other tenant jobs.
        var disabled = await AreTargetsUnavailableAsync(tenantId, job);
        job.disabled = disabled;
        return job;
    }

    // to be sure that directoryObject is always added
    private static string[] GetBackupSelection(params string[] specified)
    {
        // Null, empty or all "*" selections pass through as they are. Anything else is prefixed
        // with eight base entity fields. Union keeps first occurrences in order and drops
        // duplicates, so ["displayName","id"] becomes the eight fields followed by displayName. A
        // mix such as ["*","x"] still gets the base fields.
        if (specified == null || specified.Any() == false || specified.All(a => a.Is("*")))
        {
            return specified;
        }

        return new string[]
        {
            nameof(entity.deletedDateTime),
            nameof(entity.hardDeleted),
            nameof(entity.id),
            nameof(entity.managedSystemId),
            nameof(entity.objectLocations),
            nameof(entity.objectName),
            nameof(entity.objectPath),
            nameof(entity.objectType)
        }.Union(specified).ToArray();
    }

    // to be sure that directoryObject is always added
    private static string[] GetAuxBackupSelection(params string[] specified)
    {
        // Unlike GetBackupSelection, only a non-empty all "*" selection passes through; every
        // other selection gets the four base fields first, merged by Union without duplicates.
        if (specified != null && specified.Any() && specified.All(a => a.Is("*")))
        {
            return specified;
        }

        return new string[]
        {
            nameof(entity.id),
            nameof(entity.managedSystemId),
            nameof(entity.objectPath),
            nameof(entity.objectType)
        }.Union(specified).ToArray();
    }

    /// <summary>
    /// Runs the per-template upgrade for each id in turn; all jobs of one template are done before
    /// the next template starts.
    /// </summary>
    private async Task UpgradeJobActionsAsync(IEnumerable<string> templateIds)
    {
        foreach (var templateId in templateIds)
        {
            await UpgradeJobActionsAsync(templateId);
        }
    }

    /// <summary>
    /// Rebuilds each stored job's actions from a template made for that job's own system, so paths
    /// and the PIM toggle reflect the real tenant or partition. The whole actions array is
    /// replaced. Stored actions missing from the template are dropped. A backup action matching by
    /// name and entity set keeps its disabled flag. Jobs without actions, a parsable path, a known
    /// system or a buildable template are skipped.
    /// </summary>
    private async Task UpgradeJobActionsAsync(string templateId)
    {
        var jobs = await GetJobsByTemplateIdAsync(templateId);
        foreach (var backupJob in jobs)
        {
            var actions = GetBackupActions(backupJob);
            if (actions?.Any() != true)
            {
                continue;
            }

            var entitySetPath = GetFirstEntitySet(backupJob);
            if (entitySetPath == null)
            {
                continue;
            }

            // The system is resolved from the parsed path, not from the stored job, so a job whose
            // system was removed is left alone.
            var system = await managementSystems.TryGetSystemByEntityPathAsync(entitySetPath);
            if (system == null)
            {
                continue;
            }

            // Null when the template id is not one of the six or building it threw; the error is
            // logged inside.
            var templateJob = await GetTemplateByIdAsync(templateId, system);
            if (templateJob == null)
            {
                continue;
            }

            // Only backup actions take over the stored state; discovery actions come from the
            // template unchanged.
            var templateActions = templateJob.actions.OfType<backupActionConfig>();
            foreach (var action in templateActions)
            {
                // Both name and entity set must match. An action whose stored name differs from
                // the template name falls back to the template's disabled value.
                var existing = actions.FirstOrDefault(a => a.name.Is(action.name) && a.entitySet.Is(action.entitySet));
                if (existing != null)
                {
                    // preserve job action state
                    action.disabled = existing.disabled;
                }
            }

            // Template action objects are sent as the new actions array, at priority.
            await PatchJobActionsAsync(backupJob, templateJob.actions);
        }
    }

    /// <summary>
    /// Overwrites requestRetriableErrors on every stored action of each Teams job, discovery
    /// included, with the template's first action's errors. The template is built with empty ids
    /// because only its error list is read.
    /// </summary>
    private async Task UpgradeTeamsJobErrorsAsync()
    {
        var jobs = await GetJobsByTemplateIdAsync("01584AC9-3A53-4FCF-9D0B-7C6E56A5FA6B"); //Teams Change Collection Template
        foreach (var backupJob in jobs)
        {
            var actions = backupJob.GetAsGraphCollection(nameof(job.actions));
            var templateJob = AllocateTeamsJob(string.Empty, string.Empty);
            var newErrors = templateJob.actions.FirstOrDefault()?.requestRetriableErrors;
            foreach (var action in actions)
            {
                action.Set(nameof(backupActionConfig.requestRetriableErrors), newErrors);
            }

            await PatchJobActionsAsync(backupJob, actions);
        }
    }

    /// <summary>
    /// Lists every stored job of the four data collection job types. It builds one objectType
    /// equality clause per type and joins them with Filter.Or into a single search filter.
    /// </summary>
    private Task<List<job>> GetJobsAsync()
    {
        var jobTypes = new[]
        {
            "cyverex.graph.dataCollectionJob",
            "cyverex.graph.activeDirectoryDataCollectionJob",
            "cyverex.graph.microsoft365DataCollectionJob",
            "cyverex.graph.microsoft365AuxiliaryCollectionJob"
        };
        var cachedJobTypesFilter = Filter.Or(jobTypes.Select(a => $"{nameof(job.objectType)} eq '{a}'"));

        return requestService.SearchAllAsync<job>(GraphPath.Jobs, null, new[] { new FilterOption(cachedJobTypesFilter) }, ExecutionFlow.Eventual);
    }

    private async Task<List<job>> GetJobsByTemplateIdAsync(string templateId)
    {
        // The template id is placed inside quotes in the filter text. Callers in this class pass
        // only the fixed template ids.
        var options = new[] { new FilterOption($"{nameof(job.templateId)} eq '{templateId}'") };
        return await requestService.SearchAllAsync<job>(GraphPath.Jobs, null, options, ExecutionFlow.Eventual);
    }

    /// <summary>
    /// Chooses the forest/partition path when a forest id is known, otherwise the domain path keyed
    /// by the same id.
    /// </summary>
    private string GetAdEntitySet(string partitionId, string forestId)
    {
        if (!string.IsNullOrEmpty(forestId))
        {
            return GraphPath.Build(GraphPath.MsAdForests, forestId, "partitions", partitionId, "directoryObjects");
        }

        return GraphPath.Build(GraphPath.MsAdDomains, partitionId, "directoryObjects");
    }

    /// <summary>
    /// Every update in this class goes through here. Any exception is logged as a warning and not
    /// rethrown, so callers cannot tell a failed patch from a successful one. The same wording is
    /// used for enable and disable calls.
    /// </summary>
    private async Task PatchJobAsync(string jobId, GraphObject patch, ExecutionFlow flow)
    {
        var jobPath = GraphPath.Build(GraphPath.Jobs, jobId);
        try
        {
            await requestService.UpdateAsync(jobPath, patch, true, flow);
        }
        catch (Exception exception)
        {
            logger.Warn("Failed to upgrade backup job '" + jobId + "'.", exception);
        }
    }

    private Task PatchJobActionsAsync(GraphObject job, IEnumerable<GraphObject> actions)
    {

        // The whole actions array is replaced, so the caller must pass every action the job should
        // keep.
        var set = new GraphObject();
        set.Set("actions", actions.ToArray());
        return PatchJobAsync(job?.GetId(), set, ExecutionFlow.Priority);
    }

    /// <summary>
    /// Copies action names from the current template onto stored jobs by position. It runs only
    /// when the stored job and the template have the same action count. Templates are built with no
    /// system, so an AD template has three actions. Example: a DNS zone partition job stored with
    /// two actions is skipped.
    /// </summary>
    private async Task UpgradeActionNamesAsync()
    {
        var jobs = await GetJobsAsync();
        foreach (var job in jobs)
        {
            var actions = job.GetAsGraphCollection(nameof(job.actions));
            if (actions != null)
            {
                // Without ids the Azure template skips the PIM and consent calls and the AD
                // template skips the system lookup; only names are read.
                var template = await GetTemplateByIdAsync(job.templateId, null, null);
                if (template != null)
                {
                    var templateActions = template.GetAsGraphCollection(nameof(job.actions));
                    if (templateActions != null)
                    {
                        if (actions.Count() == templateActions.Count())
                        {
                            // Pairing by index assumes the stored order matches the template
                            // order: backup actions first, discovery last.
                            for (var i = 0; i < actions.Count(); i++)
                            {
                                actions.ElementAt(i).SetName(templateActions.ElementAt(i).GetName());
                            }
                            logger.Warn("Upgrading backup action names. Job: " + job.name);
                            // The stored action objects, now renamed, are written back as the full
                            // array.
                            await PatchJobActionsAsync(job, actions);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Renames each stored job to the template's name pattern filled with its system name. Jobs of
    /// unknown templates get no name, and jobs whose system name cannot be found are skipped.
    /// </summary>
    private async Task UpgradeJobNamesAsync()
    {
        var jobs = await GetJobsAsync();
        foreach (var backupJob in jobs)
        {
            var system = await TryGetJobSystemNameAsync(backupJob);
            if (!string.IsNullOrEmpty(system))
            {
                var patch = new job();
                // Null for template ids outside the six known ones, which leaves the job
                // unpatched.
                var jobName = GetJobNameByTemplate(backupJob.Get<string>(nameof(job.templateId)), system);
                if (jobName != null)
                {
                    patch.name = jobName;
                    await PatchJobAsync(backupJob?.GetId(), patch, ExecutionFlow.Priority);
                }
            }
        }
    }

    /// <summary>
    /// Maps the six template ids to their message format and fills in the system name; any other id
    /// returns null. Example: the Teams id with system name "Tenant A" uses the Teams job name
    /// format with "Tenant A".
    /// </summary>
    private static string GetJobNameByTemplate(string templateId, string systemName)
    {
        string name = null;
        if (templateId.IsIdEqual("F4FBE2EA-0D56-4DFC-8433-65DCE01C054E"))//Microsoft 365, Azure Change Collection Template
        {
            name = string.Format(Messages.Backup_AzureChangeCollectionJobName, systemName);
        }
        else if (templateId.IsIdEqual("01584AC9-3A53-4FCF-9D0B-7C6E56A5FA6B"))//Microsoft 365, Teams Change Collection Template
        {
            name = string.Format(Messages.Backup_TeamsChangeCollectionJobName, systemName);
        }
        else if (templateId.IsIdEqual("0C327A0A-6A77-46AC-A2EA-DC9A4A5BABCD"))//Microsoft 365, Exchange Change Collection Template
        {
            name = string.Format(Messages.Backup_ExchangeChangeCollectionJobName, systemName);
        }
        else if (templateId.IsIdEqual("754BB35F-A86E-4B9F-BE02-A4340D2CD20E"))//Microsoft Active Directory, AD Change Collection Template
        {
            name = string.Format(Messages.Backup_AdChangeCollectionJobName, systemName);
        }
        else if (templateId.IsIdEqual("D22596B7-857D-4F85-8E1C-F10F50A3A1C6"))//Microsoft 365, Azure Change Collection Long Running Template
        {
            name = string.Format(Messages.Backup_AzureChangeCollectionLongRunningJobName, systemName);
        }
        else if (templateId.IsIdEqual("25FC214E-0675-4F23-BEC2-96FCE5BB7B6D"))//Microsoft 365, Azure Change Collection Very Long Running Template
        {
            name = string.Format(Messages.Backup_AzureChangeCollectionVeryLongRunningJobName, systemName);
        }

        return name;
    }

    /// <summary>
    /// Writes the current system name into targetName and the template's version into version for
    /// every stored job. One exception ends the whole loop, and it is logged once.
    /// </summary>
    private async Task UpgradeJobTargetsAsync()
    {
        try
        {
            var jobs = await GetJobsAsync();
            foreach (var backupJob in jobs)
            {
                var patch = new job();
                var system = await TryGetJobSystemNameAsync(backupJob);
                if (!system.IsEmpty())
                {
                    patch.targetName = system;
                }

                // Built with no system, so only the template's version is read here.
                var template = await GetTemplateByIdAsync(backupJob.templateId, null, null);
                if (template != null)
                {
                    patch.version = template.version;
                }

                // Skips the update when the patch carries nothing, for example an unknown template
                // with no resolvable system name.
                if (!patch.IsEmpty())
                {
                    await PatchJobAsync(backupJob?.GetId(), patch, ExecutionFlow.Priority);
                }
            }
        }
        catch (Exception exception)
        {
            logger.Warn("Failed to upgrade job target names", exception);
        }
    }

    /// <summary>
    /// Creates the given supplementary job for each tenant that lacks one, but only when the
    /// tenant's main Azure job exists. The new job points at that job's real id and copies its
    /// disabled state. Tenants without the main job get nothing.
    /// </summary>
    private async Task UpgradeAzueSupplementaryJobAsync(string jobTemplateId)
    {
        try
        {
            // Tenant records are loaded with the job model only to read their ids and pass them on
            // as systems.
            var tenants = await requestService.SearchAllAsync<job>(GraphPath.Tenants, null, null, ExecutionFlow.Eventual);
            foreach (var tenant in tenants)
            {
                var jobExists = await FindSystemJobAsync(tenant.GetId(), jobTemplateId) != null;
                if (!jobExists)
                {
                    // All five tenant templates are built, with PIM and consent calls, just to
                    // pick the one requested.
                    var templates = await GetSystemTemplateJobsAsync(tenant);
                    var longJobTemplate = templates.FirstOrDefault(a => a.templateId.Is(jobTemplateId));
                    if (longJobTemplate != null)
                    {
                        var masterJob = await FindSystemJobAsync(tenant.GetId(), "F4FBE2EA-0D56-4DFC-8433-65DCE01C054E");
                        if (masterJob != null)
                        {
                            // This replaces the Azure template id placeholder with the real master
                            // job id before creation.
                            longJobTemplate.masterJobId = masterJob.GetId();
                            // Overrides the template's consent-based disabled value, so the new
                            // job follows its master.
                            longJobTemplate.disabled = masterJob.IsDisabled();
                            await jobServices.CreateJobAsync(longJobTemplate, false);
                        }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            logger.Error("Failed to promote long running job", exception);
        }

    }

    /// <summary>
    /// Keeps actions with a non-empty entity set whose parsed entity type is objectType or a base
    /// of it; parsing goes through queryFactory.
    /// </summary>
    private IEnumerable<backupActionConfig> GetBackupActions(job job, IEdmEntityType objectType)
    {
        return GetBackupActions(job).Where(a =>
            !a.entitySet.IsEmpty() &&
            objectType.IsOrInheritsFrom(queryFactory.CreatePath(a.entitySet).EntityType));
    }

    private IEnumerable<backupActionConfig> GetBackupActions(GraphObject backupJob)
    {
        // A null job or missing actions gives an empty sequence; only backupActionConfig items are
        // kept.
        return backupJob?.GetAsGraphCollection(nameof(job.actions))?.OfType<backupActionConfig>() ?? Enumerable.Empty<backupActionConfig>();
    }

    /// <summary>
    /// Resolves the owning system from the first backup action with a non-empty entity set,
    /// returning a completed null task when the job or such an action is missing.
    /// </summary>
    private Task<GraphObject> TryGetJobSystemAsync(GraphObject backupJob)
    {
        if (backupJob != null)
        {
            var action = GetBackupActions(backupJob).FirstOrDefault(a => !a.entitySet.IsEmpty());
            if (action != null)
            {
                return managementSystems.TryGetSystemByEntityPathAsync(action.entitySet);
            }
        }

        return Task.FromResult<GraphObject>(null);
    }

    /// <summary>
    /// Prefers the resolved system's name. Otherwise it takes the text after the first " - " in the
    /// job name, so "Backup - Tenant A" gives "Tenant A". A name without that delimiter gives null
    /// or empty.
    /// </summary>
    private async Task<string> TryGetJobSystemNameAsync(GraphObject backupJob)
    {
        var system = await TryGetJobSystemAsync(backupJob);
        var name = system?.GetName();
        if (name.IsEmpty())
        {
            //job name backward compatibility
            var nameDelimiterPos = backupJob.GetName().IndexOf(" - ");
            if (nameDelimiterPos != -1)
            {
                name = backupJob.GetName().Substring(nameDelimiterPos + " - ".Length);
            }
        }

        return name;
    }

    /// <summary>
    /// Parses the first non-empty entity set of the job into a request path; a parse failure is
    /// logged and turned into null.
    /// </summary>
    private IRequestPath GetFirstEntitySet(GraphObject backupJob)
    {
        try
        {
            var action = GetBackupActions(backupJob).FirstOrDefault(a => !a.entitySet.IsEmpty());
            if (action?.entitySet != null)
            {
                return queryFactory.CreatePath(action.entitySet);
            }
        }
        catch (Exception exception)
        {
            logger.Warn($"Failed to get entity set path. Job: {backupJob}", exception);
        }

        return null;
    }

    /// <summary>
    /// Passes the system's id and name, or nulls for a null system, to the id based overload.
    /// </summary>
    private Task<job> GetTemplateByIdAsync(string templateId, GraphObject system)
    {
        return GetTemplateByIdAsync(templateId, system?.GetId(), system?.GetName());
    }

    /// <summary>
    /// Dispatches on the template id to the matching Allocate method. An unknown id returns null,
    /// and an exception is logged as an error and also returns null.
    /// </summary>
    private async Task<job> GetTemplateByIdAsync(string templateId, string systemId, string systemName)
    {
        try
        {
            if ("F4FBE2EA-0D56-4DFC-8433-65DCE01C054E".IsIdEqual(templateId))
            {
                return await AllocateAzureJobAsync(systemId, systemName);
            }
            else if ("D22596B7-857D-4F85-8E1C-F10F50A3A1C6".IsIdEqual(templateId))
            {
                return await AllocateAzureLongJobAsync(systemId, systemName);
            }
            else if ("25FC214E-0675-4F23-BEC2-96FCE5BB7B6D".IsIdEqual(templateId))
            {
                return await AllocateAzureVeryLongJobAsync(systemId, systemName);
            }
            else if ("01584AC9-3A53-4FCF-9D0B-7C6E56A5FA6B".IsIdEqual(templateId))
            {
                return await AllocateTeamsJobAsync(systemId, systemName);
            }
            else if ("0C327A0A-6A77-46AC-A2EA-DC9A4A5BABCD".IsIdEqual(templateId))
            {
                return await AllocateExoJobAsync(systemId, systemName);
            }
            else if ("754BB35F-A86E-4B9F-BE02-A4340D2CD20E".IsIdEqual(templateId))
            {
                return await AllocateActiveDirectoryJobAsync(systemId, systemName);
            }
        }
        catch (Exception exception)
        {
            logger.Error("Failed to get backup job by template " + templateId, exception);
        }

        return null;
    }

    /// <summary>
    /// Decides whether a partition gets the group policy action. A missing distinguished name
    /// returns true. Names starting with the forest DNS zones, domain DNS zones or schema prefixes
    /// return false, compared case-insensitively. Example: "DC=DomainDnsZones,DC=corp,DC=example"
    /// gives false and "DC=corp,DC=example" gives true.
    /// </summary>
    private static bool IsGpoPartition(GraphObject system)
    {
        var distinguishedName = system?.Get<string>("distinguishedName");
        if (distinguishedName.IsEmpty())
        {
            // we have to allocate it, otherwise we end up in problems
            return true;
        }

        return !distinguishedName.StartsWith("DC=ForestDnsZones,DC=", StringComparison.OrdinalIgnoreCase)
            && !distinguishedName.StartsWith("DC=DomainDnsZones,DC=", StringComparison.OrdinalIgnoreCase)
            && !distinguishedName.StartsWith("CN=Schema,CN=Configuration,DC=", StringComparison.OrdinalIgnoreCase);
    }

    private static GraphObject GetFakeSystem(IEdmEntityType objectType)
    {
        var system = new GraphObject();
        system.SetName("fake.system");
        system.SetId(Guid.Empty.ToString());
        // The namespace must match as a whole; a type in any other namespace gets the tenant
        // templates.
        if (objectType.Namespace.Is("microsoft.ad"))
        {
            system.SetObjectType("microsoft.ad.msAdPartition");
            system.Set("forestId", Guid.Empty.ToString());
        }
        else
        {
            system.SetObjectType("microsoft.graph.msGraphTenant");
        }

        return system;
    }
    #endregion
}
