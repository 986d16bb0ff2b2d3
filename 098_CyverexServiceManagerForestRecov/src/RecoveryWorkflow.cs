/*
 * Drives a forest recovery plan. It loads the plan's domain controller settings and turns each
 * into a recovery item chosen by its recovery method. It then derives forest and domain metadata
 * from backups or saved controllers, generates passwords that items share, and either verifies or
 * runs each item through a system job. VerifyAsync, RecoverAsync and CheckConsistencyAsync follow
 * one order: ResetAsync clears items and Forest, items are built, BuildForestInfoAsync fills
 * Forest from them, and only then do the plan checks and GeneratePasswords run, since both walk
 * Forest.Domains. Items receive this instance and call back into it for krbtgt and trust
 * passwords, FSMO roles, removed controllers and a DNS client address. Verification reports
 * problems as messages and keeps going, while recovery lets a failure stop the run and turns it
 * into a failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using EnsureThat;
using Microsoft.Extensions.Primitives;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Every public run rebuilds the items and Forest on this one instance, so the items it creates
    /// share the password tables and metadata held here.
    /// </summary>
    public class RecoveryWorkflow : IRecoveryWorkflow
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IRequestService requestService;
        private readonly IHostDiscoveryService hostService;

        private readonly IBackupStorageService backupStorageService;
        private readonly ISystemJobExecutor systemJobExecutor;
        private readonly IJobActionContext context;
        private readonly IBackupMetadata backupMetadata;
        private readonly IPropertyValidator propertyValidator;
        private readonly IPasswordGenerator passwordGenerator;
        /// <summary>
        /// Items for the current run, in the order the controller settings were returned.
        /// ResetAsync clears them, so lookups before a run see an empty list.
        /// </summary>
        private readonly List<IRecoveryWorkflowItem> items = new List<IRecoveryWorkflowItem>();
        /// <summary>
        /// Keyed by domain name, holds one trust password for each other domain in the forest. Both
        /// directions of a domain pair share one value; see GeneratePasswords.
        /// </summary>
        private readonly Dictionary<string, IEnumerable<accountPassword>> trustPasswords =
            new Dictionary<string, IEnumerable<accountPassword>>();
        /// <summary>
        /// Keyed by domain name, holds the krbtgt password generated for this run.
        /// GeneratePasswords rebuilds it on every call.
        /// </summary>
        private readonly Dictionary<string, string> krbtgtPasswords = new Dictionary<string, string>();
        private readonly IMessagesService messagesHelper;
        private readonly IJobContextService jobContextService;

        public RecoveryWorkflow(ILog logger,
                                ISchema schema,
                                IRequestService requestService,
                                ISystemJobExecutor systemJobExecutor,
                                IJobActionContext context,
                                IHostDiscoveryService hostService,
                                IBackupStorageService backupStorageService,
                                IBackupMetadata backupMetadata,
                                IPropertyValidator propertyValidator,
                                IPasswordGenerator passwordGenerator,
                                IMessagesService messagesHelper,
                                IJobContextService jobContextService,
                                string id)
        {
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.hostService = hostService;
            this.systemJobExecutor = systemJobExecutor;
            this.context = context;
            this.backupMetadata = backupMetadata;
            this.propertyValidator = propertyValidator;
            this.passwordGenerator = passwordGenerator;
            this.backupStorageService = backupStorageService;
            this.messagesHelper = messagesHelper;
            this.jobContextService = jobContextService;

            // The plan type comes from the rule's object type, compared case-insensitively. A
            // standby plan also sets StandbyForestPlan, which makes RestoreHostAsync add the
            // recovery site id to target names. For any other type, Plan stays null.
            if (context.JobContext.Rule.objectType.Equals("cyverex.graph.forestRecoveryJob", StringComparison.OrdinalIgnoreCase))
            {
                Plan = context.JobContext.Rule.ToDerivedType<forestRecoveryJob>();
            }
            else if (context.JobContext.Rule.objectType.Equals("cyverex.graph.standbyForestRecoveryJob", StringComparison.OrdinalIgnoreCase))
            {
                Plan = context.JobContext.Rule.ToDerivedType<standbyForestRecoveryJob>();
                StandbyForestPlan = true;
            }

            Id = id;

            // Starts with an empty Forest, so Forest lookups have an object to read before
            // BuildForestInfoAsync replaces it.
            Forest = new Forest();
        }

        public string Id { get; }

        public Forest Forest { get; private set; }

        public bool StandbyForestPlan { get; }

        /// <summary>
        /// Prefers the name from forest metadata. Before that exists, it uses the first item whose
        /// settings name a forest, and otherwise an empty string.
        /// </summary>
        public string ForestName => Forest?.Name ?? Items.Where(a => !string.IsNullOrEmpty(a.Settings?.forestName)).FirstOrDefault()?.Settings.forestName ?? string.Empty;

        public IJobActionContext RootContext => context;

        public forestRecoveryJob Plan { get; }

        public IEnumerable<IRecoveryWorkflowItem> Items => items;

        /// <summary>
        /// Verification reports problems instead of stopping. Failures to create, init or verify an
        /// item are reported against that controller. Anything thrown outside those loops is
        /// reported against the plan rule and folded into the returned result as a failure.
        /// </summary>
        public async Task<WorkflowVerificationResult> VerifyAsync()
        {
            var actionConfig = context.GetConfig<forestRecoveryActionConfig>();
            EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));

            try
            {
                await ResetAsync();

                var controllers = await GetControllerSettingsAsync(actionConfig);

                foreach (var dc in controllers)
                {
                    try
                    {
                        // A controller whose item cannot be created is reported and left out, and
                        // the remaining controllers are still processed.
                        items.Add(await CreateItemAsync(dc));
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to create FR item: {dc}", ex);

                        await context.ReportVerificationtAsync(ex.Message, ServiceManager.Schema.Contracts.severity.error, dc);
                    }
                }

                // Reached when not one controller could become an item. The exception lands in the
                // outer catch and becomes a failed verification result.
                if (!items.Any())
                {
                    throw new BadRequestException(Errors.Forest_NoRecoveryDomainControllers);
                }

                // Clears stored verification results under this action's execution path before new
                // ones are recorded.
                await Task.WhenAll(Items.Select(a => a.ResetVerificationStateAsync(context.FullExecutionPath)));

                await ProcessVerifyItemsAsync(a => a.InitAsync());

                // Needs the items built above. GeneratePasswords and VerifyPlanAsync, which come
                // after it, both read Forest.Domains.
                Forest = await BuildForestInfoAsync();

                GeneratePasswords();

                await VerifyPlanAsync();

                await ProcessVerifyItemsAsync(a => a.VerifyAsync(context));

                // Items that remove a controller are left out of target verification, which checks
                // each item's recovery system job.
                var validItems = Items.Where(a => a.Method != controllerRecoveryMethod.removeDC).ToArray().ToArray();
                if (validItems.Any())
                {
                    await validItems.PartitionAsync(validItems.Length,
                        item => VerifyTargetAsync(item, actionConfig));
                }

                return await CreateVerificationResultAsync();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to verify FR plan", ex);

                await context.ReportVerificationtAsync(ex.Message, ServiceManager.Schema.Contracts.severity.error, context.JobContext.Rule);

                return await CreateVerificationResultAsync(ex);
            }
        }

        /// <summary>
        /// Unlike VerifyAsync, any failure here stops the run, including a single item that cannot
        /// be created, and the catch turns it into a failed result. The recovery site's status
        /// brackets the run: inProgress at the start, then completed or failed.
        /// </summary>
        public async Task<WorkflowResult> RecoverAsync()
        {
            WorkflowResult result;

            try
            {
                var actionConfig = context.GetConfig<forestRecoveryActionConfig>();

                // Set before the config check, so even a missing config ends with the site marked
                // failed below.
                await UpdateSiteRecoveryStatusAsync(cloudSiteRecoveryStatus.inProgress);

                EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));

                this.logger.Info($"Starting the forest recovery plan action. Job: {this.context.JobContext.JobInstanceId} Action: {this.context.ActionId}");

                await ResetAsync();

                var controllers = await GetControllerSettingsAsync(actionConfig);

                foreach (var dc in controllers)
                {
                    items.Add(await CreateItemAsync(dc));
                }

                Forest = await BuildForestInfoAsync();

                // The plan rules are enforced before any item is initialized. A violation throws
                // and ends the recovery.
                await CheckPlanConsistencyAsync();

                foreach (var item in items)
                {
                    // Items are initialized one at a time, and a failure here ends the run instead
                    // of being reported and skipped.
                    await item.InitAsync();
                }

                GeneratePasswords();

                // Only items that are not removeDC get a system job run. The removeDC items still
                // count toward the outcome through CreateResult.
                var validItems = Items.Where(a => a.Method != controllerRecoveryMethod.removeDC).ToArray().ToArray();
                await validItems.PartitionAsync(validItems.Count(),
                    item => RestoreHostAsync(item, actionConfig, this.context));

                result = CreateResult<WorkflowResult>();
            }
            catch (Exception ex)
            {
                result = CreateResult<WorkflowResult>(ex);
            }

            // A null result, a failure or a cancellation marks the site failed. Any other
            // execution result counts as completed.
            var status = cloudSiteRecoveryStatus.completed;
            if (result == null
                || result.Execution == executionResult.failure
                || result.Execution == executionResult.cancelled)
            {
                status = cloudSiteRecoveryStatus.failed;
            }

            await UpdateSiteRecoveryStatusAsync(status);

            return result;
        }

        /// <summary>
        /// Builds the items and forest metadata and applies the plan rules, without initializing or
        /// running anything. It throws on the first rule violation. The config is taken from the
        /// job context's action configs rather than through GetConfig.
        /// </summary>
        public async Task CheckConsistencyAsync()
        {
            var actionConfig = context.JobContext.ActionConfigs.OfType<forestRecoveryActionConfig>().FirstOrDefault();

            EnsureArg.IsNotNull(actionConfig);

            this.logger.Info($"Checking forest recovery plan consistency. Job: {this.context.JobContext.JobInstanceId} Action: {this.context.ActionId}");

            await ResetAsync();

            var controllers = await GetControllerSettingsAsync(actionConfig);

            foreach (var dc in controllers)
            {
                items.Add(await CreateItemAsync(dc));
            }

            Forest = await BuildForestInfoAsync();

            await CheckPlanConsistencyAsync();
        }

        /// <summary>
        /// The password dictionaries are left as they are here. GeneratePasswords clears and
        /// refills them on the next run.
        /// </summary>
        public Task ResetAsync()
        {
            items.Clear();

            Forest = new Forest();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Maps a job action context to its item through the job instance id. Returns null when the
        /// context or the id is missing.
        /// </summary>
        public Task<IRecoveryWorkflowItem> GetCurrentItemAsync(IJobActionContext context)
        {
            return GetItemByJobRecordAsync(context?.JobContext?.JobInstanceId);
        }

        public Task<IRecoveryWorkflowItem> GetItemByJobRecordAsync(string jobRecordId)
        {
            if (string.IsNullOrEmpty(jobRecordId))
            {
                return Task.FromResult<IRecoveryWorkflowItem>(null);
            }

            // Matches the item whose target record id equals the job record id under IsIdEqual,
            // and returns null if none match.
            return Task.FromResult(this.Items.FirstOrDefault(a => a.Target?.RecordId?.IsIdEqual(jobRecordId) == true));
        }

        public Task<cloudRecoverySite> GetRecoverySiteAsync()
        {
            // Reads the plan's recoverySite child with subscription and storage expanded. Callers
            // handle a null site, as UpdateSiteRecoveryStatusAsync does.
            return requestService.TryGetAsync<cloudRecoverySite>(GraphPath.Build(Plan.objectPath, "recoverySite"), options: new[] { new ExpandOption(nameof(cloudRecoverySite.subscription), nameof(cloudRecoverySite.storage)) });
        }

        /// <summary>
        /// Returns null if the context maps to no item. Otherwise it takes the first address found
        /// on a succeeded restoreToCleanOS item in the domain whose name equals the forest name. If
        /// there is none, it tries the current item's own domain, and returns null if neither
        /// yields an address.
        /// </summary>
        public async Task<string> SelectDnsClientIpAsync(IJobActionContext context)
        {
            var currentItem = await GetCurrentItemAsync(context);
            if (currentItem == null)
            {
                return null;
            }

            var ip = (await GetSucceededItemsAsync(Forest?.Name, controllerRecoveryMethod.restoreToCleanOS))
                .Select(a => a.Item?.GetTargetHostAddress()?.ipAddress)
                .Where(a => a != null)
                .FirstOrDefault();

            if (string.IsNullOrEmpty(ip))
            {
                // select from the same domain
                ip = (await GetSucceededItemsAsync(currentItem.Domain, controllerRecoveryMethod.restoreToCleanOS))
                    .Select(a => a.Item?.GetTargetHostAddress()?.ipAddress)
                    .Where(a => a != null)
                    .FirstOrDefault();
            }

            return ip;
        }

        /// <summary>
        /// Filters by domain name and by methods only when they are given; an empty name or no
        /// methods means no filter. The states of all matching items are fetched in parallel.
        /// </summary>
        public async Task<IEnumerable<RecoveryItemState>> GetItemStatesAsync(string domainName = null, params controllerRecoveryMethod[] methods)
        {
            var items = Items;

            if (!string.IsNullOrEmpty(domainName))
            {
                items = items.Where(a => a.Settings.domainName == domainName);
            }

            if (methods?.Any() == true)
            {
                items = items.Where(a => methods.Contains(a.Method));
            }

            return await Task.WhenAll(items.Select(a => a.GetStateAsync()));
        }

        /// <summary>
        /// Filters the same way as GetItemStatesAsync, but reads states one at a time. Any item
        /// whose result is neither cancelled nor failure counts as succeeded and is kept.
        /// </summary>
        public async Task<IEnumerable<RecoveryItemState>> GetSucceededItemsAsync(string domainName = null, params controllerRecoveryMethod[] methods)
        {
            var items = Items;

            if (!string.IsNullOrEmpty(domainName))
            {
                items = items.Where(a => a.Settings.domainName == domainName);
            }

            if (methods?.Any() == true)
            {
                items = items.Where(a => methods.Contains(a.Method));
            }

            var result = new List<RecoveryItemState>();
            foreach (var item in items)
            {
                var state = await item.GetStateAsync();

                if (state.ExecutionResult != executionResult.cancelled && state.ExecutionResult != executionResult.failure)
                {
                    result.Add(state);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the FSMO roles the current item should hold: its own configured roles, plus any
        /// domain-wide role no ready controller in its domain claims if it is that domain's first
        /// ready controller. If it is also in the root domain, it adds the forest-wide roles no
        /// ready controller in any domain claims. Ready means a live restoreToCleanOS or
        /// restoreFromBackup item. Returns null when the current item is cancelled, failed,
        /// removeDC or not found.
        /// </summary>
        public async Task<IEnumerable<string>> GetRolesAsync(IJobActionContext context)
        {
            var states = await GetItemStatesAsync();

            var aliveItems = states.Where(s => s.ExecutionResult != executionResult.cancelled
                && s.ExecutionResult != executionResult.failure
                && s.Item.Method != controllerRecoveryMethod.removeDC).ToArray();

            var currentItem = await GetCurrentItemAsync(context);

            var currentState = aliveItems
                .FirstOrDefault(a => a.Item == currentItem);
            if (currentState == null)
            {
                return null;
            }

            var roles = new HashSet<string>(currentState.Item.FsmoRoles ?? Array.Empty<string>());

            var ready = aliveItems
                .Where(a => a.Item.Method == controllerRecoveryMethod.restoreToCleanOS || a.Item.Method == controllerRecoveryMethod.restoreFromBackup);

            var domainReady = ready
                .Where(a => ((dCJobSettings)a.Item.Settings).domainName == ((dCJobSettings)currentItem.Settings).domainName);

            // First in Items order. For example, if domain A has ready items X then Y and only Y
            // lists domain-wide role R1, X receives every other domain-wide role but not R1, while
            // Y keeps only its own roles.
            var firstDomainController = domainReady.FirstOrDefault()?.Item;

            if (firstDomainController == currentState.Item)
            {
                var domainWide = FsmoRoleNames.DomainWide;
                foreach (var domainRole in domainWide)
                {
                    if (!domainReady.Any(a => a.Item.FsmoRoles?.Contains(domainRole) == true))
                    {
                        roles.Add(domainRole);
                    }
                }
            }

            if (currentState.Item.IsRootDomain)
            {
                if (firstDomainController == currentState.Item)
                {
                    var forestWide = FsmoRoleNames.ForestWide;
                    foreach (var forestRole in forestWide)
                    {
                        // Forest-wide roles are checked against ready controllers in every domain,
                        // not only the current one.
                        if (!ready.Any(a => a.Item.FsmoRoles?.Contains(forestRole) == true))
                        {
                            roles.Add(forestRole);
                        }
                    }
                }
            }

            return roles;
        }

        /// <summary>
        /// Returns the names of removeDC items plus any controllers known from forest metadata that
        /// no item mentions, matched case-insensitively. For example, if metadata lists DC1, DC2
        /// and DC3 and the plan has dc1 restored and DC2 as removeDC, the result is DC2 and DC3.
        /// </summary>
        public Task<IEnumerable<string>> GetRemovedControllersAsync()
        {
            var result = Items.Where(a => a.Method == controllerRecoveryMethod.removeDC)
                .Select(a => a.Settings.name)
                .ToHashSet();

            if (Forest?.Domains is not null)
            {
                var hasControllers = Forest?.Domains.Where(a => a.Controllers != null).SelectMany(a => a.Controllers)
                    .Select(a => a.Name)
                    .ToHashSet();

                var domainControllers = Items
                    .Select(a => a.Settings.name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                result.UnionWith(hasControllers.Except(domainControllers, StringComparer.OrdinalIgnoreCase));
            }

            return Task.FromResult(result as IEnumerable<string>);
        }

        /// <summary>
        /// Returns null until GeneratePasswords has run for that domain. The lookup uses the domain
        /// name as the exact dictionary key.
        /// </summary>
        public Task<string> GetKrbtgtPasswordAsync(string domainName)
        {
            krbtgtPasswords.TryGetValue(domainName, out var password);

            return Task.FromResult(password);
        }

        /// <summary>
        /// Returns null for a domain GeneratePasswords has not filled. Otherwise returns that
        /// domain's list of trust passwords, one per other domain.
        /// </summary>
        public Task<IEnumerable<accountPassword>> GetTrustPasswordsAsync(string domainName)
        {
            trustPasswords.TryGetValue(domainName, out var passwords);

            return Task.FromResult(passwords);
        }

        private async Task<IRecoveryWorkflowItem> CreateItemAsync(GraphObject dc)
        {
            IRecoveryWorkflowItem item = null;

            // Single quotes in the name are doubled so the filter literal stays intact; O'Neil
            // becomes O''Neil. The query sorts by collection time and SearchFirstAsync takes one
            // saved snapshot of this controller.
            var queryOptions = new QueryOption[]
            {
                new FilterOption($"name eq '{dc.GetName()?.Replace("'", "''")}'"),
                new OrderOption(nameof(persistentDomainController.collectionDateTime), false)
            };

            var saved = await requestService.SearchFirstAsync<persistentDomainController>(GraphPath.BackupControllers, options: queryOptions);
            // Every item needs a saved controller record, so creation fails when none exists for
            // the name.
            if (saved == null)
            {
                throw new NotFoundException(string.Format(Errors.Forest_SavedControllerNotFound, dc.GetName()));
            }

            // The recovery method decides both the item class and the settings type the raw graph
            // object is converted to.
            var method = dc.Get<controllerRecoveryMethod>(nameof(restoreDCSettings.recoveryMethod));
            if (method == controllerRecoveryMethod.restoreFromBackup)
            {
                item = new RestoreBackupWorkflowItem(
                    dc.ToDerivedType<inplaceRestoreFRDCSettings>(schema),
                    logger, schema, this, requestService,
                    saved, backupStorageService, hostService,
                    propertyValidator, messagesHelper, jobContextService);
            }
            else if (method == controllerRecoveryMethod.restoreToCleanOS)
            {
                item = new CleanSystemWorkflowItem(
                    dc.ToDerivedType<alternateRestoreFRDCSettings>(schema),
                    logger, schema, this, requestService,
                    saved, hostService, backupStorageService, propertyValidator, messagesHelper, jobContextService);
            }
            else if (method == controllerRecoveryMethod.promoteADFromBackup)
            {
                item = new RestoreIfmWorkflowItem(
                    dc.ToDerivedType<installADFromMediaFRDCSettings>(schema),
                    logger, schema, this, requestService,
                    saved, backupStorageService, hostService,
                    propertyValidator, messagesHelper, jobContextService);
            }
            else if (method == controllerRecoveryMethod.promoteAD)
            {
                item = new InstallADWorkflowItem(
                    dc.ToDerivedType<installADFRDCSettings>(schema),
                    logger, schema, this, requestService,
                    saved, hostService,
                    propertyValidator, messagesHelper, jobContextService);
            }
            else if (method == controllerRecoveryMethod.depromoteAD)
            {
                item = new UninstallADWorkflowItem(
                    dc.ToDerivedType<uninstallADFRDCSettings>(schema),
                    logger, schema, this, requestService,
                    saved, hostService,
                    propertyValidator, messagesHelper, jobContextService);
            }
            else if (method == controllerRecoveryMethod.repromoteAD)
            {
                item = new ReinstallADWorkflowItem(
                    dc.ToDerivedType<reinstallADFRDCSettings>(schema),
                    logger, schema, this, requestService,
                    saved, hostService,
                    propertyValidator, messagesHelper, jobContextService);
            }
            else if (method == controllerRecoveryMethod.removeDC)
            {
                item = new RemoveDCWorkflowItem(
                    dc.ToDerivedType<removeADFRDCSettings>(schema),
                    logger, schema, this, requestService, saved, hostService, propertyValidator, messagesHelper, jobContextService);
            }
            else
            {
                throw new NotImplementedStatusException($"Method {method} is not implemented");
            }

            // Each item gets its own computer password when created, so a rerun produces new ones.
            item.ComputerPassword = passwordGenerator.GenerateDefault();

            logger.Debug($"Computer {item.Target?.ControllerNetbiosName} password generated");

            return item;
        }

        private async Task RestoreHostAsync(IRecoveryWorkflowItem item, forestRecoveryActionConfig actionConfig, IJobActionContext context)
        {
            // Clean stored results for later verification
            var target = item.Target;

            // Clears stored verification results before the run, here with no execution path
            // given.
            await item.ResetVerificationStateAsync(null);

            // A missing recovery system job is an error for every method except removeDC, which
            // runs nothing.
            if (target.RestoreSettings?.dCRecoverySystemJob == null)
            {
                if (target.Method != controllerRecoveryMethod.removeDC)
                {
                    throw new NotFoundException("DC recovery job not found: " + target.RestoreSettings?.name);
                }
            }
            else
            {
                var id = target.RestoreSettings?.dCRecoverySystemJob?.id;

                var executorJob = await requestService.GetAsync<job>(GraphPath.Build(GraphPath.Jobs, id));

                var targetName = target.TargetName;

                // Standby plans add the recovery site id to the target name; DC01 with site id 7
                // becomes DC01_site_7. Without a site id, the name is unchanged.
                if (StandbyForestPlan)
                {
                    var site = await GetRecoverySiteAsync();

                    if (!string.IsNullOrEmpty(site?.id))
                    {
                        targetName = targetName + "_site_" + site?.id;
                    }
                }

                await systemJobExecutor.RecoverAsync(context, executorJob, target, targetName, actionConfig.executionHistoryItemName);
            }
        }

        /// <summary>
        /// Loads the item's recovery system job by id and has the executor verify it against the
        /// item's target under its target name.
        /// </summary>
        private async Task VerifyTargetAsync(IRecoveryWorkflowItem item, forestRecoveryActionConfig actionConfig)
        {
            var target = item.Target;

            var id = target.RestoreSettings?.dCRecoverySystemJob?.id;

            var executorJob = await requestService.GetAsync<job>(GraphPath.Build(GraphPath.Jobs, id));

            string name = target.TargetName;

            await systemJobExecutor.VerifyAsync(context, executorJob, target, name, actionConfig.executionHistoryItemName);
        }

        /// <summary>
        /// Enforces the plan rules as hard errors: one forest, at least one item, at least one item
        /// that is not removeDC, a restoreToCleanOS controller in every domain being recovered, and
        /// at least one domain being recovered. The first violation is reported against the plan
        /// rule and rethrown.
        /// </summary>
        private async Task CheckPlanConsistencyAsync()
        {
            try
            {
                if (Items.Where(a => a.Settings?.forestName != null).Select(a => a.Settings?.forestName).Distinct().ToArray().Count() > 1)
                {
                    throw new BadRequestException(Errors.Forest_PlanHasSeveralForests);
                }

                if (!Items.Any())
                {
                    throw new BadRequestException(Errors.Forest_NoRecoveryDomainControllers);
                }

                if (Items.All(a => a.Method == controllerRecoveryMethod.removeDC))
                {
                    throw new BadRequestException(string.Format(Errors.Forest_PlanHasNoBackupRecovery, Plan?.name));
                }

                var missingDomains = new HashSet<string>();

                foreach (var domain in Forest.Domains)
                {
                    // A domain counts as missing when no item names it, or when every item for it
                    // removes a controller. Such a domain is skipped rather than treated as an
                    // error by itself.
                    var d = Items.Where(t => domain.Name.Is(t.Settings.domainName));
                    if (!d.Any() || d.All(a => a.Method == controllerRecoveryMethod.removeDC))
                    {
                        missingDomains.Add(domain.Name);
                        continue;
                    }

                    if (!d.Any(t => t.Settings.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS))
                    {
                        throw new BadRequestException(string.Format(Errors.Forest_PlanHasNoCleanOS, domain.Name));
                    }
                }

                // Only fatal when every domain is missing. Some domains missing is allowed here.
                if (missingDomains.Any() && missingDomains.Count() == Forest.Domains.Count())
                {
                    throw new BadRequestException(string.Format(Errors.Forest_PlanHasNoDomainsRecovery, Plan?.name));
                }
            }
            catch (Exception ex)
            {
                await context.Messages.ReportErrorAsync(context.JobContext.Rule, ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Applies the same rules as CheckPlanConsistencyAsync but reports findings as verification
        /// messages instead of throwing. A multi-forest plan or a removeDC-only plan stops further
        /// checks. Domains without a clean OS controller are each reported, and checking continues.
        /// </summary>
        private async Task VerifyPlanAsync()
        {
            if (Items.Where(a => a.Settings?.forestName != null).Select(a => a.Settings?.forestName).Distinct().ToArray().Count() > 1)
            {
                await context.ReportVerificationtAsync(Errors.Forest_PlanHasSeveralForests, ServiceManager.Schema.Contracts.severity.error, context.JobContext.Rule);

                return;
            }

            if (Items.All(a => a.Method == controllerRecoveryMethod.removeDC))
            {
                await context.ReportVerificationtAsync(string.Format(Errors.Forest_PlanHasNoBackupRecovery, Plan?.name), ServiceManager.Schema.Contracts.severity.error, context.JobContext.Rule);

                return;
            }

            var missingDomains = new HashSet<string>();

            foreach (var domain in Forest.Domains)
            {
                var d = Items.Where(t => domain.Name.Is(t.Settings.domainName));
                if (!d.Any() || d.All(a => a.Method == controllerRecoveryMethod.removeDC))
                {
                    missingDomains.Add(domain.Name);
                    continue;
                }

                if (!d.Any(t => t.Settings.recoveryMethod == controllerRecoveryMethod.restoreToCleanOS))
                {
                    await context.ReportVerificationtAsync(string.Format(Errors.Forest_PlanHasNoCleanOS, domain.Name), ServiceManager.Schema.Contracts.severity.error, context.JobContext.Rule);
                }
            }

            if (missingDomains.Any())
            {
                // All domains missing is an error, and only some missing is a warning. For
                // example, a three-domain forest where one domain has no items yields a warning
                // naming that domain.
                var severity = missingDomains.Count() == Forest.Domains.Count() ? ServiceManager.Schema.Contracts.severity.error : ServiceManager.Schema.Contracts.severity.warning;

                await context.ReportVerificationtAsync(string.Format(Errors.Forest_PlanHasNoDomains, string.Join(" ", missingDomains)), severity, context.JobContext.Rule);
            }
        }

        /// <summary>
        /// Runs the action on each item in order, reporting a failure against that item's settings
        /// and moving on, so one bad item does not hide problems in others.
        /// </summary>
        private async Task ProcessVerifyItemsAsync(Func<IRecoveryWorkflowItem, Task> action)
        {
            foreach (var item in items)
            {
                try
                {
                    await action(item);
                }
                catch (Exception e)
                {
                    logger.Warn($"Item {item.Settings.name} processing failed", e);

                    await context.ReportVerificationtAsync(e.Message, ServiceManager.Schema.Contracts.severity.error, item.Settings);
                }
            }
        }

        private async Task<IEnumerable<GraphObject>> GetControllerSettingsAsync(forestRecoveryActionConfig actionConfig)
        {
            var path = GraphPath.Build(GraphPath.Jobs, context.JobContext.JobId, "cyverex.graph.forestRecoveryJob");
            var expandOption = new ExpandOption(nameof(forestRecoveryJob.controllers));
            var job = await requestService.GetAsync<forestRecoveryJob>(path, options: new[] { expandOption });

            // By default, every controller on the plan job is used.
            IEnumerable<GraphObject> ds = job.controllers;

            // When the action config lists controllers, only those are used. Each is fetched by
            // its path in parallel, and any that can no longer be found are dropped.
            if (actionConfig.controllers?.Any() == true)
            {
                ds = await Task.WhenAll(actionConfig.controllers.Select(a => requestService.TryGetAsync(a.objectPath)));
                ds = ds.Where(a => a != null);
            }

            var dsrc = ds?.Where(a => a != null).ToArray();
            dsrc ??= Array.Empty<GraphObject>();

            // An empty list is always an error. Outside verification runs, the message is also
            // posted as a mode message against the plan rule.
            if (!dsrc.Any())
            {
                var error = string.Format(Errors.Forest_PlanHasNoControllers, Plan?.name);

                if (!context.JobContext.Verification)
                {
                    await context.ReportModeMessageAsync(ServiceManager.Schema.Contracts.severity.error, context.JobContext.Rule, error);
                }

                throw new BadRequestException(error);
            }

            return dsrc;
        }

        private async Task<Forest> BuildForestInfoAsync()
        {
            Forest result = null;

            // First source: the metadata of the newest backup set attached to any item.
            var backupsSets = this.Items.Where(a => a.Backup != null).Select(a => a.Backup);
            if (backupsSets.Any())
            {
                var backupSet = backupsSets.OrderByDescending(a => a.backupDateTime).FirstOrDefault();

                var forestInfo = await backupMetadata.GetForestInfoAsync(backupSet);
                result = forestInfo;
            }

            // Second source: the backup sets of the items' saved controllers, earliest collection
            // time first. The first set that loads is used even if its metadata is incomplete, in
            // which case the third source is tried.
            if (result?.Name == null || result?.Domains == null)
            {
                var items = Items.OrderBy(a => a.Target.SavedController?.collectionDateTime);
                foreach (var item in items)
                {
                    var backupSetId = item?.Target?.SavedController?.backupSetId;
                    if (backupSetId == null)
                    {
                        continue;
                    }

                    var backupPath = GraphPath.Build(GraphPath.BackupSets, backupSetId);
                    var backupSet = await requestService.TryGetAsync<backupSet>(backupPath);
                    if (backupSet == null)
                    {
                        continue;
                    }

                    var forestInfo = await backupMetadata.GetForestInfoAsync(backupSet);
                    result = forestInfo;

                    break;
                }
            }

            // Third source: rebuild the forest from the latest-snapshot saved controllers of the
            // first forest named in settings, one record per controller name. Controllers are
            // grouped into domains, and a domain whose name equals the forest name is flagged as
            // root.
            if (result?.Name == null || result?.Domains == null)
            {
                var itemWithForest = this.Items.Where(a => !string.IsNullOrEmpty(a.Settings?.forestName)).FirstOrDefault();
                if (!string.IsNullOrEmpty(itemWithForest?.Settings?.forestName))
                {
                    var filter = $"{nameof(persistentDomainController.forestName)} eq '{itemWithForest?.Settings?.forestName?.Replace("'", "''")}' and {nameof(persistentDomainController.lastSnapshot)} eq true";
                    var grouped = await requestService.SearchAllAsync<persistentDomainController>(GraphPath.BackupControllers, options: new[] { new FilterOption(filter) });

                    grouped = grouped.DistinctBy(a => a.name).ToList();

                    if (grouped.Any())
                    {
                        result = new Forest()
                        {
                            Name = grouped.Where(a => !string.IsNullOrEmpty(a.forestName)).FirstOrDefault()?.forestName
                        };

                        result.Domains = grouped.Where(a => !string.IsNullOrEmpty(a.domainName)).DistinctBy(a => a.domainName).Select(a => new Domain(a.domainName, a.domainName == result.Name)).ToArray();

                        foreach (var domain in result.Domains)
                        {
                            domain.Controllers = grouped.Where(a => domain.Name.Equals(a.domainName, StringComparison.OrdinalIgnoreCase)).Select(saved => saved.ConvertControllerInfo()).ToArray();
                        }
                    }
                }
            }

            // All three sources failed. The error names the forest from settings, or Unknown when
            // no name is known.
            if (result?.Name == null || result?.Domains == null)
            {
                throw new NotFoundException(Errors.Forest_NoMetadata, string.IsNullOrEmpty(ForestName) ? "Unknown" : ForestName);
            }

            return result;
        }

        /// <summary>
        /// Builds one krbtgt password per domain and a trust password for each ordered pair of
        /// distinct domains, with both directions sharing one value. With domains A and B: A has no
        /// entry for B yet, so a new password p is generated and stored as A's trust to B. When B
        /// is processed, A's list already exists, so B's trust to A reuses p.
        /// </summary>
        private void GeneratePasswords()
        {
            // Cleared first, so the reuse lookup below only sees entries made in this run.
            krbtgtPasswords.Clear();
            trustPasswords.Clear();

            if (Forest?.Domains?.Any() == true)
            {
                foreach (var domain in Forest?.Domains)
                {
                    krbtgtPasswords[domain.Name] = passwordGenerator.GenerateDefault();

                    logger.Debug($"Krbtgt password generated for domain {domain.Name}");

                    var passwords = new List<accountPassword>();
                    foreach (var t in Forest?.Domains.Where(a => a != domain))
                    {
                        var existPassword = default(string);

                        if (trustPasswords.TryGetValue(t.Name, out var trusts))
                        {
                            existPassword = trusts.FirstOrDefault(a => a.accountName == domain.Name)?.password;
                        }
                        else
                        {
                            existPassword = passwordGenerator.GenerateDefault();
                        }

                        passwords.Add(new accountPassword() { accountName = t.Name, password = existPassword });

                        logger.Debug($"Trust password set for domain {domain.Name}: {t.Name}");
                    }

                    trustPasswords[domain.Name] = passwords;
                }
            }
        }

        /// <summary>
        /// Consolidates all target results. A workflow-level exception forces failure and is added
        /// as an error, unless the targets already consolidate to cancelled. Errors with the same
        /// message are kept only once.
        /// </summary>
        private T CreateResult<T>(Exception majoreFailure = null) where T : WorkflowResult, new()
        {
            var targets = Items.Select(a => a.Target);
            var errors = targets.Where(t => t.ExecutionErrors != null)
                                .SelectMany(t => t.ExecutionErrors);

            var execution = targets.Select(t => t.ExecutionResult).ConsolidateResults();

            if (majoreFailure != null && execution != executionResult.cancelled)
            {
                execution = executionResult.failure;
                errors = errors.Append(majoreFailure.ToExecutionError());
            }

            return new T()
            {
                Execution = execution,
                Errors = errors.DistinctBy(e => e.message).ToArray()
            };
        }

        /// <summary>
        /// Plan verification is a failure when an exception ended verification. Otherwise it
        /// combines settings verification with the highest message severity recorded under the plan
        /// path. The overall execution then combines the execution, settings and plan results.
        /// </summary>
        private async Task<WorkflowVerificationResult> CreateVerificationResultAsync(Exception majoreFailure = null)
        {
            var result = CreateResult<WorkflowVerificationResult>(majoreFailure);

            var results = await Task.WhenAll(Items.Select(a => a.UpdateVerificationStateAsync()));

            result.SettingsVerification = results.ConsolidateResults();

            if (majoreFailure != null)
            {
                result.PlanVerification = executionResult.failure;
            }

            if (result.PlanVerification != executionResult.failure)
            {
                var severity = await messagesHelper.GetHighestSeverityByPathAsync(this.Plan.objectPath);
                result.PlanVerification = new[]
                {
                    result.SettingsVerification,
                    severity.ToExecutionResult()
                }.ConsolidateResults();
            }

            result.Execution = new[] { result.Execution, result.SettingsVerification, result.PlanVerification }.ConsolidateResults();

            return result;
        }

        /// <summary>
        /// Failures here are logged and swallowed, so a status update never changes the recovery
        /// result. Only the status and object type are sent, and a plan without a site is skipped.
        /// </summary>
        private async Task UpdateSiteRecoveryStatusAsync(cloudSiteRecoveryStatus status)
        {
            try
            {
                var site = await this.GetRecoverySiteAsync();
                if (site != null)
                {
                    var siteUpdate = new cloudRecoverySite()
                    {
                        recoveryStatus = status,
                        objectType = site.objectType
                    };

                    await requestService.UpdateNoResponseAsync(site.objectPath, siteUpdate, true);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to update site status.", ex);
            }
        }
    }
}
