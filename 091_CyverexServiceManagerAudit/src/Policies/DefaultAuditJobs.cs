/*
 * Builds, finds, enables and migrates the default continuous event-collection jobs that audit a
 * managed system. GetSystemJobTemplateAsync picks a job shape from the system's object type. AD
 * partitions and domains get an AD log collection action and a discovery action. Graph tenants get
 * Azure, Exchange, unified-log and discovery actions. A stored job is tied to its system only
 * through the managedSystemId of its first initiatorDiscoveryAction, and creation, delete checks
 * and several upgrade steps all rely on that link. UpgradeAsync runs version-gated migrations that
 * rebuild template actions from AuditSettings and copy selected fields onto the stored
 * eventCollectionJob objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Audit.Policies
{
    /// <summary>
    /// Holds only injected services and settings, so every call rebuilds its templates from the
    /// current settings and annotations instead of caching them.
    /// </summary>
    internal sealed class DefaultAuditJobs : IDefaultAuditJobs, IContractUpgrader
    {
        /// <summary>
        /// These template ids classify a stored job as the AD or the tenant default job.
        /// FindSystemJobAsync filters on them and the upgrade steps compare against them, so
        /// changing a value would leave existing jobs unrecognised.
        /// </summary>
        private const string AdAuditCollectionJobTemplate = "FB774F10-C0AC-4833-A055-9C3D808F3363";
        private const string AzureAdAuditCollectionJobTemplate = "C3955EA9-4B30-43C7-9126-D8B9276B340C";

        private readonly ILog logger;
        private readonly IAuditService auditService;
        private readonly IJobServices jobServices;
        private readonly IRequestService requestService;
        private readonly IAnnotationHelper annotationHelper;
        private readonly IAccessibilityChecker accessibilityChecker;
        private readonly IManagementSystems managementSystems;
        private readonly AuditSettings settings;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultAuditJobs"/> class.
        /// </summary>
        /// <param name="auditService">The audit service.</param>
        /// <param name="jobServices">The job services.</param>
        /// <param name="requestService">The request service.</param>
        /// <param name="annotationHelper">The annotation helper.</param>
        /// <param name="settings">The default domain audit job settings.</param>
        /// <param name="accessibilityChecker">The accessibility checker.</param>
        /// <param name="managementSystems">The management systems.</param>
        /// <param name="logger">The logger.</param>
        public DefaultAuditJobs(IAuditService auditService, IJobServices jobServices, IRequestService requestService, IAnnotationHelper annotationHelper, IOptions<AuditSettings> settings, IAccessibilityChecker accessibilityChecker, IManagementSystems managementSystems, ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
            this.auditService = auditService;
            this.jobServices = jobServices;
            this.annotationHelper = annotationHelper;
            this.accessibilityChecker = accessibilityChecker;
            this.managementSystems = managementSystems;
            // A missing options object or value falls back to a default-constructed AuditSettings,
            // so the later settings lookups never dereference null here.
            this.settings = settings?.Value ?? new AuditSettings();
        }

        #endregion

        #region IDefaultAuditJobs

        /// <inheritdoc />
        public async Task<job> GetSystemJobTemplateAsync(GraphObject system)
        {
            // Availability is asked before the type switch, so it is fetched even for types that
            // end in null. Its result becomes the inverse of the template's disabled flag.
            var enabled = await auditService.IsAvailableAsync(system.GetId());

            // The object type alone chooses the job shape. Several AD-style types share the domain
            // job and both tenant types share the Office job.
            switch (system.GetObjectType())
            {
                case "microsoft.ad.msAdPartition":
                case "microsoft.ad.msAdDomain":
                case "cyverex.graph.managedPartition":
                    return AllocateDomainJob(system, enabled);
                case "microsoft.graph.msGraphTenant":
                case "cyverex.graph.managedTenant":
                    return AllocateOfficeJob(system, enabled);
            }

            // Any other object type has no default audit job, and callers treat null as nothing to
            // create or find.
            return null;
        }

        /// <inheritdoc />
        public string GetSystemJobTemplateId(GraphObject system)
        {
            switch (system.GetObjectType())
            {
                case "microsoft.ad.msAdPartition":
                case "microsoft.ad.msAdDomain":
                case "cyverex.graph.managedPartition":
                    // A full template is built only to read its templateId. Passing false skips
                    // the audit-service call, but building the Office shape still runs the Teams
                    // accessibility check and the annotation lookups.
                    return AllocateDomainJob(system, false).Get<string>("templateId", null);
                case "microsoft.graph.msGraphTenant":
                case "cyverex.graph.managedTenant":
                    return AllocateOfficeJob(system, false).Get<string>("templateId", null);
            }

            return null;
        }

        /// <inheritdoc />
        public Task DisableJobAsync(string jobId)
        {
            logger.Info($"Disabling job {jobId}");
            // The patch carries only the disabled flag. UpdateJobsAsync logs and swallows
            // failures, so callers of enable and disable never see an exception.
            return UpdateJobsAsync(jobId, new job { disabled = true }, ExecutionFlow.Default);
        }

        /// <inheritdoc />
        public Task EnableJobAsync(string jobId)
        {
            logger.Info($"Enabling job {jobId}");
            return UpdateJobsAsync(jobId, new job { disabled = false }, ExecutionFlow.Default);
        }

        /// <inheritdoc />
        public async Task<GraphObject> FindExistingJobAsync(GraphObject system)
        {
            var templateId = GetSystemJobTemplateId(system);
            // For an unsupported system type the template id is null, and the search is skipped
            // entirely.
            return templateId != null ? await FindSystemJobAsync(system.GetId(), templateId) : null;
        }

        /// <inheritdoc />
        public async Task CheckDeleteConditionsAsync(string jobId)
        {
            // Only the actions and name are fetched, which is all the system lookup and the error
            // message need. A null result lets the delete go ahead.
            var job = await requestService.TryGetAsync<job>(GraphPath.Build(GraphPath.Jobs, jobId),
                new[] { "actions", nameof(directoryObject.name) },
                null,
                ExecutionFlow.Direct,
                true);

            if (job != null)
            {
                var system = await TryGetJobSystemAsync(job);
                if (system != null)
                {
                    // A job cannot be deleted while its discovery action still resolves to an
                    // existing system. The error names both the job and that system.
                    throw new BadRequestException(Errors.Job_DeleteSystemReference.SafeFormat(job.GetName(),
                        system.GetName()));
                }
            }
        }

        /// <summary>
        /// Only the first initiatorDiscoveryAction is consulted. With no such action or an empty
        /// id, a completed null task is returned without calling managementSystems.
        /// </summary>
        private Task<GraphObject> TryGetJobSystemAsync(job job)
        {
            if (job != null)
            {
                var systemId = job?.actions?.OfType<initiatorDiscoveryAction>().FirstOrDefault()?.managedSystemId;

                if (!systemId.IsEmpty())
                {
                    return managementSystems.TryGetSystemAsync(systemId);
                }
            }

            return Task.FromResult<GraphObject>(null);
        }

        /// <summary>
        /// The resolved system's name is preferred. Otherwise the text after the first " - " in the
        /// job name is used: "Events - Sales" yields "Sales". A name without the separator leaves
        /// the result empty.
        /// </summary>
        private async Task<string> TryGetJobSystemNameAsync(job job)
        {
            var systemName = (await TryGetJobSystemAsync(job))?.GetName();

            // from the name
            if (systemName.IsEmpty())
            {
                var jobName = job.GetName();
                var index = jobName.IndexOf(" - ");
                if (index != -1)
                {
                    systemName = jobName.Substring(index + " - ".Length);
                }
            }

            return systemName;
        }

        /// <summary>
        /// Every job with the given template id is listed, then one is picked whose discovery
        /// action points at the system; the first match in search order wins. An empty system or
        /// template id returns null without querying.
        /// </summary>
        private async Task<GraphObject> FindSystemJobAsync(string systemId, string templateId)
        {
            if (string.IsNullOrEmpty(systemId) || string.IsNullOrEmpty(templateId))
            {
                return null;
            }

            // The template id is matched in the server-side filter, while the system is matched
            // client side below because it lives inside the actions collection.
            var args = new QueryOption[] { new FilterOption($"templateId eq '{templateId}'") };

            foreach (var item in await requestService.SearchAllAsync(
                               GraphPath.Jobs,
                               null,
                               args,
                               ExecutionFlow.Default))
            {
                // Jobs without a discovery action, or whose action has an empty system id, are
                // skipped rather than treated as matches.
                var discoveryAction = item.GetAsGraphCollection("actions")?.OfType<initiatorDiscoveryAction>().FirstOrDefault();

                if (discoveryAction != null && !string.IsNullOrEmpty(discoveryAction.managedSystemId))
                {
                    // Ids are compared with IsIdEqual rather than ==, so the stored and requested
                    // forms need not be written identically.
                    if (IdExtension.IsIdEqual(systemId, discoveryAction.managedSystemId))
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Any exception from building, searching or saving is logged as a warning and not
        /// rethrown, so one failing system does not break its caller. An unsupported system type
        /// produces no template and nothing happens.
        /// </summary>
        public async Task CreateSystemJobsAsync(GraphObject system)
        {
            try
            {
                logger.Info($"Creating audit jobs for system {system?.GetName()}");

                var job = await GetSystemJobTemplateAsync(system);
                if (job != null)
                {
                    await EnsureJobValidAsync(system, job);
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to create a default audit job. System: {system.GetName()}", e);
            }
        }

        private async Task EnsureJobValidAsync(GraphObject system, job job)
        {
            // An existing job for the same template and system is never overwritten.
            var existingJob = await FindSystemJobAsync(system.GetId(), job.Get<string>("templateId", null));

            if (existingJob != null)
            {
                // A disabled existing job is re-enabled only when auditing is now available. An
                // enabled job stays enabled even if availability has since been lost.
                if (existingJob.IsDisabled() && !job.disabled)
                {
                    await EnableJobAsync(existingJob.GetId());
                }
            }
            else
            {
                await jobServices.CreateJobAsync(job, false);
            }
        }

        #endregion

        #region Domain

        /// <summary>
        /// Allocates the domain job.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="auditEnabled">Whether auditing is available for the domain.</param>
        /// <returns>The job.</returns>
        private job AllocateDomainJob(GraphObject domain, bool auditEnabled)
        {
            // Actions are ordered collection first, discovery second. UpgradeActionNamesAsync
            // pairs stored actions with template actions by position, so this order matters. The
            // continuous schedule with nextRunDelay 0 starts the next run with no delay.
            var job = new eventCollectionJob
            {
                name = string.Format(Messages.Audit_AdEventCollectionJobName, domain.GetName()),
                description = Messages.Audit_JobDescription,
                templateId = AdAuditCollectionJobTemplate,
                configured = true,
                actions = new actionConfig[] { CreateAdCollectionAction(domain.GetId()), CreateAdDiscoveryAction(domain.GetId()) },
                schedule = new continuousSchedule { nextRunDelay = 0 },
                disabled = !auditEnabled
            };

            return job;
        }

        /// <summary>
        /// Allocates the Office job.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <param name="auditEnabled">Whether auditing is available for the tenant.</param>
        /// <returns>The job.</returns>
        private eventCollectionJob AllocateOfficeJob(GraphObject tenant, bool auditEnabled)
        {
            // The discovery action is built first but placed last in the array. That position is
            // what UpgradeActionNamesAsync and the replaced action list in
            // UpgradeOfficeJobActionsAsync see.
            var discoveryAction = CreateOfficeDiscoveryAction(tenant.GetId());
            var job = new eventCollectionJob
            {
                name = string.Format(Messages.Audit_AzureAdEventCollectionJobName, tenant.GetName()),
                description = Messages.Audit_JobDescription,
                templateId = AzureAdAuditCollectionJobTemplate,
                configured = true,
                actions = new actionConfig[]
                {
                    CreateAzureLogAction(tenant.GetId()),
                    CreateExchangeLogAction(tenant.GetId()),
                    CreateUnifiedLogAction(tenant.GetId()),
                    discoveryAction
                },
                schedule = new continuousSchedule { nextRunDelay = 0 },
                disabled = !auditEnabled
            };

            return job;
        }

        /// <summary>
        /// Creates the Azure log collection action.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        private azureAuditLogCollectionAction CreateAzureLogAction(string tenantId)
        {
            // This fixed source list is also copied onto stored actions by
            // UpgradeAzureSourcesAsync, which is how an edit here reaches existing jobs once an
            // upgrade gate runs it.
            var auditLogSources = new[]
            {
                "Core Directory",
                "Invited Users",
                "Access Reviews",
                "Authentication Methods",
                "B2C",
                "Conditional Access",
                "Device Registration Service",
                "PIM",
                "Self-service Group Management",
                "Self-service Password Management"
            };

            // The annotation display name is used when one exists, and the resource message only
            // when it is null. The action is marked critical, unlike the Exchange and unified-log
            // actions.
            var azureLogAction = new azureAuditLogCollectionAction
            {
                name = GetActionDisplayName("cyverex.graph.azureAuditLogCollectionAction") ??
                       Messages.Audit_AzureCollectionActionName,
                managedSystemId = tenantId,
                reconciliationPeriod = settings.DefaultReconciliationPeriod,
                reconciliationWindow = settings.DefaultReconciliationWindow,
                auditLogSources = auditLogSources,
                disabled = false,
                critical = true,
                version = 4
            };

            // Ignored events are set only when the AzureAD matcher has a non-empty list. Otherwise
            // the property keeps its default.
            var matcherSettings = settings.GetMatcherSettings("AzureAD");
            if (matcherSettings?.IgnoredEvents?.Any() == true)
            {
                azureLogAction.ignoredEvents = matcherSettings?.IgnoredEvents.ToArray();
            }

            return azureLogAction;
        }

        private office365UnifiedLogCollectionAction CreateUnifiedLogAction(string tenantId)
        {
            // Only the MicrosoftTeams record type is collected. clientTimeout is
            // TimeSpan.FromMinutes(10).TotalSeconds, which is 600.0 and becomes 600 after the
            // cast.
            var unifiedLogAction = new office365UnifiedLogCollectionAction
            {
                name = GetActionDisplayName("cyverex.graph.office365UnifiedLogCollectionAction") ??
                       Messages.Audit_UnifiedCollectionActionName,
                auditLogRecordTypes = new[] { "MicrosoftTeams"},
                managedSystemId = tenantId,
                performReconciliation = false,
                reconciliationPeriod = settings.DefaultReconciliationPeriod,
                reconciliationWindow = settings.DefaultReconciliationWindow,
                logSource = unifiedLogSource.managementActivityLog,
                critical = false,
                disabled = false,
                parallelismDegree = 10,
                version = 5,
                clientTimeout = (int)TimeSpan.FromMinutes(10).TotalSeconds
            };

            // Ignored events start empty and are extended by the Teams matcher list. The array is
            // assigned only when the result has at least one entry.
            var ignored = Enumerable.Empty<string>();
            var matcherSettings = settings.GetMatcherSettings("Teams");
            if (matcherSettings?.IgnoredEvents?.Any() == true)
            {
                ignored = ignored.Concat(matcherSettings?.IgnoredEvents);
            }

            if (ignored.Any())
            {
                unifiedLogAction.ignoredEvents = ignored.ToArray();
            }

            try
            {
                // When Teams are reported inaccessible for the tenant, this action is created
                // disabled while the rest of the job stays as built.
                if (!accessibilityChecker.Check("microsoft.graph.team", tenantId).Accessible)
                {
                    unifiedLogAction.disabled = true;
                }
            }
            catch (Exception e)
            {
                // A failing accessibility check is logged, and the action then stays enabled.
                logger.Warn("Failed to check if Teams are accessible", e);
            }

            return unifiedLogAction;
        }

        /// <summary>
        /// Creates the exchange log action.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <returns>The <see cref="exchangeOnlineLogCollectionAction"/>.</returns>
        private exchangeOnlineLogCollectionAction CreateExchangeLogAction(string tenantId)
        {
            // Built like the unified-log action, with parallelism 5, version 1 and the same
            // 600-second client timeout. It is non-critical, so it is not marked critical like the
            // Azure action.
            var exoLogAction = new exchangeOnlineLogCollectionAction
            {
                name = GetActionDisplayName("cyverex.graph.exchangeOnlineLogCollectionAction") ??
                       Messages.Audit_ExchangeLogCollectionActionName,
                logSource = exchangeOnlineLogSource.exchangeOnlineUnifiedLog,
                managedSystemId = tenantId,
                performReconciliation = false,
                reconciliationPeriod = settings.DefaultReconciliationPeriod,
                reconciliationWindow = settings.DefaultReconciliationWindow,
                critical = false,
                disabled = false,
                parallelismDegree = 5,
                version = 1,
                clientTimeout = (int)TimeSpan.FromMinutes(10).TotalSeconds
            };

            // The EXO matcher's ignored events are assigned as-is, and only when that list is
            // non-empty.
            var matcherSettings = settings.GetMatcherSettings("EXO");
            if (matcherSettings?.IgnoredEvents?.Any() == true)
            {
                exoLogAction.ignoredEvents = matcherSettings?.IgnoredEvents;
            }

            return exoLogAction;
        }

        /// <summary>
        /// Creates the ad log collection action.
        /// </summary>
        /// <param name="domainId">The domain identifier.</param>
        /// <returns>The collection action.</returns>
        private activeDirectoryLogCollectionAction CreateAdCollectionAction(string domainId)
        {
            // Unlike the tenant actions, ignoredEvents below is assigned unconditionally from the
            // AD matcher, so it is null when no AD matcher settings exist.
            var matcher = settings.GetMatcherSettings("AD");

            var adLogAction = new activeDirectoryLogCollectionAction
            {
                name = GetActionDisplayName("cyverex.graph.activeDirectoryLogCollectionAction") ??
                       Messages.Audit_AdCollectionActionName,
                managedSystemId = domainId,
                critical = true,
                disabled = false,
                retriableErrors = new[]
                {
                    new retriableError()
                    {
                        // A retriable error is identified by the exception type's simple Name
                        // string. Each of the three types allows 10 retries with a retryDelay of
                        // 30.
                        type = typeof(LdapServerUnavailableException).Name,
                        retryCount = 10,
                        retryDelay = 30
                    },
                    new retriableError()
                    {
                        type = typeof(LdapTimeoutException).Name,
                        retryCount = 10,
                        retryDelay = 30
                    },
                    new retriableError()
                    {
                        type = typeof(DestinationUnreachableException).Name,
                        retryCount = 10,
                        retryDelay = 30
                    }
                },
                parallelismDegree = 10,
                eventIdentifiers = new[]
                {
                    4662,
                    4740,
                    4767,
                    4625,
                    4780,
                    4735,
                    4737,
                    4738,
                    4724,
                    4723
                },
                ignoredEvents = matcher?.IgnoredEvents,
                version = 6
            };

            return adLogAction;
        }

        /// <summary>
        /// This is the shared base for both discovery kinds. expirationPeriod is AuditSkipPeriod in
        /// whole hours with the fraction truncated, so 90 minutes becomes 1.
        /// </summary>
        private initiatorDiscoveryAction CreateDiscoveryAction(string systemId)
        {
            var discoveryAction = new initiatorDiscoveryAction
            {
                name = GetActionDisplayName("cyverex.graph.initiatorDiscoveryAction") ??
                       Messages.Audit_DiscoveryActionName,
                managedSystemId = systemId,
                critical = false,
                disabled = false,
                expirationPeriod = (int)settings.AuditSkipPeriod.TotalHours,
                version = 4
            };

            return discoveryAction;
        }

        /// <summary>
        /// Creates the AD discovery action.
        /// </summary>
        /// <param name="systemId">The system identifier.</param>
        /// <returns>AD discovery action.</returns>
        private initiatorDiscoveryAction CreateAdDiscoveryAction(string systemId)
        {
            // Each correlation name doubles as the key for matcher settings in
            // CreateCorrelationSettings, so the names must match the configured matcher names.
            var discoveryAction = CreateDiscoveryAction(systemId);

            var correlationSettings = new List<initiatorCorrelationSettings>
            {
                CreateCorrelationSettings("AD", "Active Directory"),
                CreateCorrelationSettings("Admin", "Cyverex Administrator"),
                CreateCorrelationSettings("Default", "Default")
            };

            discoveryAction.correlationSettings = correlationSettings.ToArray();

            return discoveryAction;
        }

        /// <summary>
        /// Creates the Office discovery action.
        /// </summary>
        /// <param name="systemId">The system identifier.</param>
        /// <returns>Office discovery action.</returns>
        private initiatorDiscoveryAction CreateOfficeDiscoveryAction(string systemId)
        {
            // The tenant discovery correlates five sources, including the same Default and Admin
            // entries as the AD discovery but in a different order.
            var discoveryAction = CreateDiscoveryAction(systemId);

            var correlationSettings = new List<initiatorCorrelationSettings>
            {
                CreateCorrelationSettings("AzureAD", "Azure Active Directory"),
                CreateCorrelationSettings("EXO", "Exchange Online"),
                CreateCorrelationSettings("Teams", "Teams"),
                CreateCorrelationSettings("Default", "Default"),
                CreateCorrelationSettings("Admin", "Cyverex Administrator")
            };

            discoveryAction.correlationSettings = correlationSettings.ToArray();

            return discoveryAction;
        }

        /// <summary>
        /// This can return null, and every caller then falls back to its own resource message.
        /// </summary>
        private string GetActionDisplayName(string objectType) => annotationHelper.GetDisplayName(objectType);

        private async Task<List<job>> GetJobsAsync()
        {
            // Only eventCollectionJob objects are loaded, and every upgrade step iterates this
            // set, including jobs not created from either template.
            var queryOptions = new QueryOption[] { new FilterOption("objectType eq 'cyverex.graph.eventCollectionJob'") };
            var jobs = await requestService.SearchAllAsync<job>(GraphPath.Jobs, null, queryOptions, ExecutionFlow.Default);
            return jobs;
        }

        /// <summary>
        /// A failed update is logged and swallowed, so one bad job does not stop a loop of updates.
        /// The caller chooses the execution flow.
        /// </summary>
        private async Task UpdateJobsAsync(string jobId, GraphObject patch, ExecutionFlow flow)
        {
            try
            {
                await requestService.UpdateAsync(GraphPath.Build(GraphPath.Jobs, jobId), patch, true, flow);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to update audit job '{jobId}'.", e);
            }
        }

        private Task UpdateJobActionsAsync(GraphObject job, IEnumerable<GraphObject> actions)
        {
            // The patch replaces the whole actions array. Callers pass the job's own action
            // objects after editing them, so unchanged fields are written back as they were read.
            var patch = new GraphObject();
            patch.Set("actions", actions.ToArray(), false);

            return UpdateJobsAsync(job?.GetId(), patch, ExecutionFlow.Direct);
        }

        #endregion

        /// <summary>
        /// Gates run in ascending order, and each runs when the stored version is below its
        /// threshold. Coming from below 147, UpgradeAdEventIdsAsync runs twice, and the second pass
        /// writes the same values again.
        /// </summary>
        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            if (currentVersion < 147)
            {
                await UpgradeAdEventIdsAsync();
            }
            if (currentVersion < 152)
            {
                await UpgradeAdEventIdsAsync();
            }

            if (currentVersion < 156)
            {
                await UpgradeActionNamesAsync();
            }

            if (currentVersion < 158)
            {
                await UpgradeJobNamesAsync();
            }

            if (currentVersion < 253)
            {
                await UpgradeAzureSourcesAsync();
            }

            if (currentVersion < 316)
            {
                await UpgradeOfficeJobActionsAsync();
            }

            if (currentVersion < 385)
            {
                await UpgradeJobTargetsAsync();
            }
        }

        private initiatorCorrelationSettings CreateCorrelationSettings(string name, string displayName)
        {
            // The name and display name are stored as given, and the name is also the key used to
            // look up matcher settings below.
            var correlationSettings = new initiatorCorrelationSettings
            {
                name = name,
                displayName = displayName
            };

            var matcherSettings = settings.GetMatcherSettings(name);
            if (matcherSettings != null)
            {
                // Matcher offsets become whole seconds with the fraction truncated, so an offset
                // of 2.5 minutes becomes 150.
                correlationSettings.lowerTimeFrame = (int)matcherSettings.LowChangeOffset.TotalSeconds;
                correlationSettings.upperTimeFrame = (int)matcherSettings.UpperChangeOffset.TotalSeconds;
                correlationSettings.auditStartTimeFrame = (int)matcherSettings.AuditStartOffset.TotalSeconds;
                correlationSettings.auditStopTimeFrame = (int)matcherSettings.AuditStopOffset.TotalSeconds;
            }
            else
            {
                // Without matcher settings, the window is 10 seconds on each side and the audit
                // start and stop offsets are 0.
                correlationSettings.lowerTimeFrame = 10;
                correlationSettings.upperTimeFrame = 10;
                correlationSettings.auditStartTimeFrame = 0;
                correlationSettings.auditStopTimeFrame = 0;
            }

            return correlationSettings;
        }

        private async Task UpgradeAdEventIdsAsync()
        {
            var jobs = await GetJobsAsync();
            foreach (var job in jobs)
            {
                var actions = job.GetAsGraphCollection("actions");
                // Only the first AD collection action of each job is upgraded. Jobs without one,
                // such as tenant jobs, are left untouched.
                var adLogCollectionAction = actions?.OfType<activeDirectoryLogCollectionAction>().FirstOrDefault();
                if (adLogCollectionAction != null)
                {
                    // A fresh action is built only to read the current identifiers and version.
                    // Every other stored field, including ignored events, is kept.
                    var updatedAdLogCollectionAction = CreateAdCollectionAction(adLogCollectionAction.managedSystemId);
                    adLogCollectionAction.eventIdentifiers = updatedAdLogCollectionAction.eventIdentifiers;
                    adLogCollectionAction.version = updatedAdLogCollectionAction.version;
                    logger.Warn($"Upgrading '{adLogCollectionAction.name}' AD log collection action event identifiers");
                    await UpdateJobActionsAsync(job, actions);
                }
            }
        }

        private async Task UpgradeAzureSourcesAsync()
        {
            var jobs = await GetJobsAsync();

            foreach (var job in jobs)
            {
                var actions = job.GetAsGraphCollection("actions");
                // As with the AD step, only the first Azure action is changed, and only its
                // sources and version are copied from a freshly built action.
                var azureLogCollectionAction = actions?.OfType<azureAuditLogCollectionAction>().FirstOrDefault();
                if (azureLogCollectionAction != null)
                {
                    var updatedAzureLogCollectionAction = CreateAzureLogAction(azureLogCollectionAction.managedSystemId);
                    azureLogCollectionAction.auditLogSources = updatedAzureLogCollectionAction.auditLogSources;
                    azureLogCollectionAction.version = updatedAzureLogCollectionAction.version;
                    logger.Warn($"Upgrading '{azureLogCollectionAction.name}' AzAD log collection action event sources");
                    await UpdateJobActionsAsync(job, actions);
                }
            }
        }

        private async Task UpgradeOfficeJobActionsAsync()
        {
            var jobs = await GetJobsAsync();

            foreach (var auditJob in jobs)
            {
                // Only jobs whose templateId matches the tenant template are rebuilt. A job is
                // skipped with a warning when its discovery system is missing or is not an Office
                // tenant.
                if (IdExtension.IsIdEqual(auditJob.templateId, AzureAdAuditCollectionJobTemplate))
                {
                    var system = await TryGetJobSystemAsync(auditJob);
                    if (system == null || !system.IsOfficeTenant())
                    {
                        logger.Warn($"Unable to find tenant: {auditJob}");
                        continue;
                    }

                    var auditEnabled = await auditService.IsAvailableAsync(system.GetId());
                    // The stored action list is replaced wholesale with newly built actions, so
                    // any per-action edits are overwritten. The Teams action's disabled state is
                    // re-evaluated by the accessibility check.
                    var officeJob = AllocateOfficeJob(system, auditEnabled);

                    logger.Warn($"Upgrading Office audit job actions '{auditJob.name}'");

                    await UpdateJobActionsAsync(auditJob, officeJob.actions);
                }
            }
        }

        private async Task UpgradeActionNamesAsync()
        {
            var jobs = await GetJobsAsync();
            foreach (var auditJob in jobs)
            {
                var actions = auditJob.GetAsGraphCollection("actions");
                // Jobs with no actions collection, or with a template that is neither default, are
                // skipped.
                if (actions == null)
                {
                    continue; // nothing to fix
                }

                job templateJob = null;

                if (IdExtension.IsIdEqual(AdAuditCollectionJobTemplate, auditJob.templateId))
                {
                    // An empty GraphObject is enough here, because only the action names of the
                    // template are read.
                    templateJob = AllocateDomainJob(new GraphObject(), true);
                }
                else if (IdExtension.IsIdEqual(AzureAdAuditCollectionJobTemplate, auditJob.templateId))
                {
                    templateJob = AllocateOfficeJob(new GraphObject(), true);
                }
                else
                {
                    continue; // nothing to fix
                }

                var templateActions = templateJob.GetAsGraphCollection("actions");
                // Names are copied by position, so a job whose action count differs from the
                // template's is skipped instead of being mislabelled.
                if (templateActions == null || actions.Count() != templateActions.Count())
                {
                    continue; // job is broken
                }

                for (int i = 0; i < actions.Count(); ++i)
                {
                    actions.ElementAt(i).SetName(templateActions.ElementAt(i).GetName());
                }

                logger.Warn($"Upgrading audit action names. Job: {auditJob.name}");

                await UpdateJobActionsAsync(auditJob, actions);
            }
        }

        /// <summary>
        /// Updates the audit job names.
        /// </summary>
        private async Task UpgradeJobNamesAsync()
        {
            var jobs = await GetJobsAsync();
            foreach (var auditJob in jobs)
            {
                var systemName = await TryGetJobSystemNameAsync(auditJob);
                if (string.IsNullOrEmpty(systemName))
                {
                    continue;
                }

                var templateId = auditJob.Get<string>("templateId", null);
                var name = default(string);
                if (IdExtension.IsIdEqual(templateId, AdAuditCollectionJobTemplate))
                {
                    name = string.Format(Messages.Audit_AdEventCollectionJobName, systemName);
                }
                else if (IdExtension.IsIdEqual(templateId, AzureAdAuditCollectionJobTemplate))
                {
                    name = string.Format(Messages.Audit_AzureAdEventCollectionJobName, systemName);
                }
                else
                {
                    continue;
                }

                // This update is not wrapped like UpdateJobsAsync, so an exception here stops the
                // remaining jobs and propagates out of UpgradeAsync.
                await requestService.UpdateAsync(auditJob.GetObjectPath(), new job { name = name }, true, ExecutionFlow.Default);
            }
        }

        private async Task UpgradeJobTargetsAsync()
        {
            // The catch covers listing and name resolution for the whole loop, so an error there
            // abandons the remaining jobs. Failed patches are already swallowed one by one in
            // UpdateJobsAsync.
            try
            {
                var jobs = await GetJobsAsync();

                foreach (var job in jobs)
                {
                    var targetName = await TryGetJobSystemNameAsync(job);

                    // targetName is written whenever a system name or a name suffix is found, and
                    // on any job type, not just the two templates.
                    if (!targetName.IsEmpty())
                    {
                        var patch = new job { targetName = targetName };
                        await UpdateJobsAsync(job.GetId(), patch, ExecutionFlow.Direct);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to upgrade job target names", e);
            }
        }
    }
}
