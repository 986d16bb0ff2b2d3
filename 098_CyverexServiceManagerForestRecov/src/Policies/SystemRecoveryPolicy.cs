/*
 * Hooks into graph request handling for recovery plans and domain controller restore settings.
 * Before an entity is created it resets a verification status. Before an action runs it routes the
 * matched action name and entity type to a private handler, which does the work through the
 * injected services and usually marks the request as handled. After an action it rewrites the
 * returned annotations: it fills default parameter values from the latest forest backup, adds
 * confirmation text when no backup or subscription exists, and adds a password tooltip when the
 * stored password is recognised as default-generated. Schema entity types are resolved once in the
 * constructor and compared against each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ForestRecovery.Policies
{
    /// <summary>
    /// Built-in policy registered under the SystemRecovery id; the base class receives the logger
    /// and this policy identity, and Id is later stamped on each request a handler completes.
    /// </summary>
    public sealed class SystemRecoveryPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// Entity types looked up by name once at construction; the hooks compare request types
        /// against these, so they must be resolved before any request reaches the policy.
        /// </summary>
        private readonly IEdmEntityType forestRecoverySettingsType;
        private readonly IEdmEntityType dcRestoreSettingsType;
        /// <summary>
        /// Holds the whole type hierarchy of the single-controller restore settings type, so the
        /// "run" action matches any type in it; the conditional access leaves it null if the schema
        /// returns no hierarchy.
        /// </summary>
        private readonly IEdmEntityType[] controllerSettingsTypes;
        private readonly IEdmEntityType jobType;
        private readonly IEdmEntityType recoveryJobType;
        private readonly IEdmEntityType jobSettingsType;
        private readonly IEdmEntityType forestJobType;
        private readonly IEdmEntityType siteSettingsType;
        private readonly IEdmEntityType backupJobType;

        /// <summary>
        /// Services that perform the actual reads, writes and job creation; the policy keeps no
        /// per-request state of its own between calls.
        /// </summary>
        private readonly IRequestService requestService;
        private readonly IForestJobsService forestJobsService;
        private readonly IDomainControllerService controllerService;

        /// <summary>
        /// Used only to test whether a stored password or passphrase was default-generated, which
        /// decides whether the password appears in a tooltip.
        /// </summary>
        private readonly IPasswordGenerator passwordGenerator;
        /// <summary>
        /// Builds typed links to storages and subscriptions that are embedded in confirmation
        /// texts.
        /// </summary>
        private readonly IPortalUriFormatter uriFormatter;
        /// <summary>
        /// Supplies the latest forest backup; the networkOnly flag passed to it decides which
        /// backups count.
        /// </summary>
        private readonly IForestBackupLookup forestBackupLookup;
        public SystemRecoveryPolicy(ILog logger,
                                    ISchema schema,
                                    IDomainControllerService controllerService,
                                    IPortalUriFormatter uriFormatter,
                                    IForestJobsService forestJobsService,
                                    IRequestService requestService,
                                    IForestBackupLookup forestBackupLookup,
                                    IPasswordGenerator passwordGenerator)
            : base(logger, PolicyType.BuiltIn, BuiltinPolicyId.SystemRecovery)
        {
            this.requestService = requestService;
            this.forestJobsService = forestJobsService;
            this.controllerService = controllerService;
            this.passwordGenerator = passwordGenerator;
            this.forestBackupLookup = forestBackupLookup;
            this.uriFormatter = uriFormatter;

            // These lookups happen in the constructor rather than per request;
            // controllerSettingsTypes depends on dcRestoreSettingsType, so this line has to run
            // first.
            dcRestoreSettingsType = schema.GetEntityType("cyverex.graph.singleDCRestoreSettings");
            forestRecoverySettingsType = schema.GetEntityType("cyverex.graph.forestRecoveryDCSettings");
            controllerSettingsTypes = schema.GetTypeHierarchy(dcRestoreSettingsType, true)?.OfType<IEdmEntityType>().ToArray();
            recoveryJobType = schema.GetEntityType("cyverex.graph.activeDirectoryRecoveryJob");
            jobSettingsType = schema.GetEntityType("cyverex.graph.jobSettings");
            forestJobType = schema.GetEntityType("cyverex.graph.forestRecoveryJob");
            backupJobType = schema.GetEntityType("cyverex.graph.domainControllersBackupJob");
            jobType = schema.GetEntityType("cyverex.graph.job");
            siteSettingsType = schema.GetEntityType("cyverex.graph.recoverySiteSettings");
        }

        /// <summary>
        /// New forest recovery jobs and forest recovery controller settings start with
        /// lastVerificationStatus none, which is one of the two values RunForestRestoreAsync
        /// rejects unless skipVerification is passed.
        /// </summary>
        public override Task PreCreateAsync(CreateRequest request)
        {
            // Exact type equality: an entity of a derived type does not get the status reset here.
            if (request.EntityType == forestJobType)
            {
                request.Item.Set("lastVerificationStatus", executionResult.none);
            }

            if (request.EntityType == forestRecoverySettingsType)
            {
                request.Item.Set("lastVerificationStatus", executionResult.none);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the first branch whose action name and type match. Any other request returns a
        /// completed task and is left for other handlers. "createFromDirectory" and
        /// "createFromBackup" each appear for two types, so the entity type decides between the
        /// forest and single-controller variants.
        /// </summary>
        public override Task PreExecuteAsync(ActionRequest request)
        {
            if (request.IsMatch("start", forestJobType))
            {
                return RunForestRestoreAsync(request);
            }

            if (request.IsMatch("createControllersJob", recoveryJobType))
            {
                return CreateMasterControllersRecoveryJobAsync(request);
            }

            if (request.IsMatch("createCustomForestJob", recoveryJobType))
            {
                return CreateCustomForestRecoveryJobAsync(request);
            }

            if (request.IsMatch("createForestJob", recoveryJobType))
            {
                return CreateForestRecoveryJobAsync(request);
            }

            if (request.IsMatch("createStandbyForestJob", recoveryJobType))
            {
                return CreateStandbyForestRecoveryJobAsync(request);
            }

            if (request.IsMatch("createFromDirectory", forestRecoverySettingsType))
            {
                return CreateLiveForestControllerSettingsAsync(request);
            }

            if (request.IsMatch("createFromBackup", forestRecoverySettingsType))
            {
                return CreateBackedUpForestControllerSettingsAsync(request);
            }

            if (request.IsMatch("createFromDirectory", dcRestoreSettingsType))
            {
                return CreateLiveSingleControllerSettingsAsync(request);
            }

            if (request.IsMatch("createFromBackup", dcRestoreSettingsType))
            {
                return CreateBackedUpSingleControllerSettingsAsync(request);
            }

            if (request.IsMatch("changeRecoveryMethod", forestRecoverySettingsType))
            {
                return ChangeMethodAsync(request);
            }

            if (request.IsMatch("setRecoverySettings", forestRecoverySettingsType))
            {
                return SetRecoverySettingsAsync(request);
            }

            // Matched against every type in the restore settings hierarchy, not a single type.
            if (request.IsMatch("run", controllerSettingsTypes))
            {
                return RunControllerRestoreAsync(request);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Acts only when the action's result is a sequence of effectiveAnnotation. Other results
        /// pass through untouched, and the annotations are edited in place.
        /// </summary>
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // The pattern match both tests the result type and binds the sequence that the
            // override methods then modify.
            if ((request.GetResponse().Result is IEnumerable<effectiveAnnotation> annotations))
            {
                // Action annotations on a recovery job describe the plan-creation actions; these
                // get defaults and confirmation text.
                if (request.IsMatch("effectiveActionAnnotations", recoveryJobType))
                {
                    await OverrideActionAnnotationsAsync(annotations, request.Context);
                }
                else if (!request.IsMultiTarget && request.IsAnnotationRequest())
                {
                    // Checked in order, so only the first matching base type is handled: forest
                    // job, then site settings, then backup job.
                    if (request.EntityType.IsEqualOrDerivedFrom(forestJobType))
                    {
                        await OverridePlanPropertyAnnotationsAsync(request.Path.RemoveLastSegment(), annotations);
                    }
                    else if (request.EntityType.IsEqualOrDerivedFrom(siteSettingsType))
                    {
                        await OverrideSiteSettingsPropertyAnnotationsAsync(request.Path.RemoveLastSegment(), annotations);
                    }
                    else if (request.EntityType.IsEqualOrDerivedFrom(backupJobType))
                    {
                        await OverrideBackupPlanPropertyAnnotationsAsync(request.Path.RemoveLastSegment(), annotations);
                    }
                }
            }
        }

        /// <summary>
        /// Each of the four creation actions is looked up by its qualified name and rewritten
        /// independently when present. The awaits run one after another, so the latest backup may
        /// be fetched up to three times with networkOnly true and once with false.
        /// </summary>
        private async Task OverrideActionAnnotationsAsync(IEnumerable<effectiveAnnotation> annotations, RequestContext requestContext)
        {
            var actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.createForestJob");
            if (actionAnnotation != null)
            {
                await OverrideForestPlanActionAnnotationsAsync(actionAnnotation, requestContext);
            }

            actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.createCustomForestJob");
            if (actionAnnotation != null)
            {
                await OverrideCustomPlanActionAnnotationsAsync(actionAnnotation, requestContext);
            }

            actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.createControllersJob");
            if (actionAnnotation != null)
            {
                await OverrideControllerRecoveryPlanActionAnnotationsAsync(actionAnnotation, requestContext);
            }

            actionAnnotation = annotations.GetOperationAnnotation("cyverex.graph.createStandbyForestJob");
            if (actionAnnotation != null)
            {
                await OverrideStandbyForestPlanActionAnnotationsAsync(actionAnnotation, requestContext);
            }
        }

        /// <summary>
        /// Works only when the action annotation lists parameters. When a network backup with a
        /// forest name exists, "forest" defaults to that forest and "pointInTime" to one minute
        /// after the backup time, so the default lands just after the backup rather than on it. For
        /// example, a backup at 10:00 yields a default of 10:01, written in round-trip "O" format.
        /// </summary>
        private async Task OverrideForestPlanActionAnnotationsAsync(effectiveAnnotation actionAnnotation, RequestContext requestContext)
        {
            var paramsValues = actionAnnotation?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);
            if (paramsValues?.Any() == true)
            {
                var lastBackup = await GetLastForestBackupAsync(true);
                // A backup whose forestName is null sets no defaults, yet it is not null, so it
                // does not trigger the confirmation text either.
                if (lastBackup?.forestName != null)
                {
                    var defaultParam = paramsValues.FirstOrDefault(a => a.GetName().Equals("forest", StringComparison.OrdinalIgnoreCase));
                    defaultParam?.Set("defaultValue", lastBackup?.forestName);

                    var pointInTimeParam = paramsValues.FirstOrDefault(a => a.GetName().Equals("pointInTime", StringComparison.OrdinalIgnoreCase));
                    if (pointInTimeParam != null && lastBackup.backupDateTime.HasValue)
                    {
                        pointInTimeParam.Set("defaultValue", (lastBackup.backupDateTime.Value + TimeSpan.FromMinutes(1)).ToString("O"));
                    }
                }

                // With no network backup at all, the action gets confirmation text pointing the
                // user to file storages instead of defaults.
                if (lastBackup == null)
                {
                    SetBackupLocationsConfirmationText(actionAnnotation, requestContext);
                }
            }
        }

        /// <summary>
        /// Same forest default as the regular forest plan, but with no point in time. It also
        /// defaults "subscription" to the first managed subscription. When there is neither a
        /// backup nor a subscription, both branches write ConfirmationText and the subscription
        /// text is set last.
        /// </summary>
        private async Task OverrideStandbyForestPlanActionAnnotationsAsync(effectiveAnnotation actionAnnotation, RequestContext requestContext)
        {
            var paramsValues = actionAnnotation?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);
            if (paramsValues?.Any() == true)
            {
                var lastBackup = await GetLastForestBackupAsync(true);
                if (lastBackup?.forestName != null)
                {
                    var defaultParam = paramsValues.FirstOrDefault(a => a.GetName().Equals("forest", StringComparison.OrdinalIgnoreCase));
                    defaultParam?.Set("defaultValue", lastBackup?.forestName);
                }

                if (lastBackup == null)
                {
                    SetStandbyBackupLocationsConfirmationText(actionAnnotation, requestContext);
                }

                var subscriptionParam = paramsValues.FirstOrDefault(a => a.GetName().Equals("subscription", StringComparison.OrdinalIgnoreCase));
                if (subscriptionParam != null)
                {
                    // Only the id is requested, since that is the single value used as the
                    // default.
                    var subscription = await requestService.SearchFirstAsync(GraphPath.ManagedSubscriptions, new[] { "id" });
                    if (subscription != null)
                    {
                        subscriptionParam.Set(ShortTerms.DefaultValue, subscription.GetId());
                    }
                    else
                    {
                        // With no managed subscription, the confirmation text links to the
                        // subscriptions page instead of setting a default.
                        SetStandbySubscirptionConfirmationText(actionAnnotation, requestContext);
                    }
                }
            }
        }

        /// <summary>
        /// Custom plans get no parameter defaults; only the missing network backup case adds
        /// confirmation text.
        /// </summary>
        private async Task OverrideCustomPlanActionAnnotationsAsync(effectiveAnnotation actionAnnotation, RequestContext requestContext)
        {
            var paramsValues = actionAnnotation?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);
            var shouldProceed = paramsValues?.Any() == true;
            if (shouldProceed)
            {
                var lastBackup = await GetLastForestBackupAsync(true);
                if (lastBackup == null)
                {
                    SetBackupLocationsConfirmationText(actionAnnotation, requestContext);
                }
            }
        }

        /// <summary>
        /// Passes networkOnly false, so any latest backup counts here, unlike the forest plan
        /// checks. The message joins the unmet-requirements text and a storages link with a single
        /// line break.
        /// </summary>
        private async Task OverrideControllerRecoveryPlanActionAnnotationsAsync(effectiveAnnotation actionAnnotation, RequestContext requestContext)
        {
            var paramsValues = actionAnnotation?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);
            var shouldProceed = paramsValues?.Any() == true;
            if (shouldProceed)
            {
                var lastBackup = await GetLastForestBackupAsync(false);
                if (lastBackup == null)
                {
                    var noRequirementsText = Resources.Messages.Forest_DCRecoveryPlanReqsNotMet;
                    var noBackupPlanText = $"{Resources.Messages.Forest_DCRecoveryPlanNoBackups}" +
                                           $"{uriFormatter.BuildTypedReference(GraphPath.Storages, "cyverex.graph.fileStorage", Resources.Messages.Forest_BackupPlanStorages, requestContext)}";
                    var confimationText = $"{noRequirementsText}<br>{noBackupPlanText}";
                    actionAnnotation.Set(ShortTerms.ConfirmationText, confimationText);
                }
            }
        }

        /// <summary>
        /// Thin wrapper that passes networkOnly straight through to the backup lookup.
        /// </summary>
        private Task<backupSet> GetLastForestBackupAsync(bool networkOnly)
        {
            return forestBackupLookup.GetLatestBackupAsync(networkOnly);
        }

        /// <summary>
        /// Adds the generated DSRM password as a tooltip. This only happens when the property's
        /// annotation exists with a non-null form position, and the stored password is non-empty
        /// and recognised as default-generated. Any other case returns without changes.
        /// </summary>
        private async Task OverridePlanPropertyAnnotationsAsync(IRequestPath jobPath, IEnumerable<effectiveAnnotation> annotations)
        {
            // The annotation key is built from the entity type of the job path, so a derived job
            // type matches its own property annotation.
            var targetProperty = $"{jobPath.EntityType.FullTypeName()}/dSRMPassword";
            var annotation = annotations.GetTargetAnnotation(targetProperty);
            if (annotation?.IsNotNullValue(ShortTerms.PropertiesFormPosition) != true)
            {
                return;
            }

            // Reads only the password property, using the system execution flow.
            var job = await requestService.TryGetAsync<forestRecoveryJob>(jobPath.ToString(true), new[] { "dSRMPassword" }, null, ExecutionFlow.System);
            if (string.IsNullOrEmpty(job.dSRMPassword) || !passwordGenerator.IsDefaultGenerated(job.dSRMPassword))
            {
                return;
            }

            var tooltip = string.Format(Resources.Messages.Forest_GeneratedPassword, job.dSRMPassword);
            annotation.Set(ShortTerms.Tooltip, tooltip);
        }

        /// <summary>
        /// Same pattern as the DSRM tooltip, applied to the passphrase of a controllers backup job.
        /// </summary>
        private async Task OverrideBackupPlanPropertyAnnotationsAsync(IRequestPath jobPath, IEnumerable<effectiveAnnotation> annotations)
        {
            var targetProperty = $"{jobPath.EntityType.FullTypeName()}/passphrase";
            var annotation = annotations.GetTargetAnnotation(targetProperty);
            if (annotation?.IsNotNullValue(ShortTerms.PropertiesFormPosition) != true)
            {
                return;
            }

            var job = await requestService.TryGetAsync<domainControllersBackupJob>(jobPath.ToString(true), new[] { "passphrase" }, null, ExecutionFlow.System);
            if (string.IsNullOrEmpty(job.passphrase) || !passwordGenerator.IsDefaultGenerated(job.passphrase))
            {
                return;
            }

            var tooltip = string.Format(Resources.Messages.Forest_GeneratedPassword, job.passphrase);
            annotation.Set(ShortTerms.Tooltip, tooltip);
        }

        /// <summary>
        /// Same tooltip pattern for the site's admin password. Unlike the job variants, the key
        /// uses the fixed site settings type name rather than the request path's type.
        /// </summary>
        private async Task OverrideSiteSettingsPropertyAnnotationsAsync(IRequestPath settingsPath, IEnumerable<effectiveAnnotation> annotations)
        {
            var targetProperty = $"{siteSettingsType.FullTypeName()}/adminPassword";
            var annotation = annotations.GetTargetAnnotation(targetProperty);
            if (annotation?.IsNotNullValue(ShortTerms.PropertiesFormPosition) != true)
            {
                return;
            }

            var settings = await requestService.TryGetAsync<recoverySiteSettings>(settingsPath.ToString(true), new[] { "adminPassword" }, null, ExecutionFlow.System);
            if (string.IsNullOrEmpty(settings.adminPassword) || !passwordGenerator.IsDefaultGenerated(settings.adminPassword))
            {
                return;
            }

            var tooltip = string.Format(Resources.Messages.Forest_GeneratedPassword, settings.adminPassword);
            annotation.Set(ShortTerms.Tooltip, tooltip);
        }

        /// <summary>
        /// Requires at least one controller and a job key in the path. It loads the distinct live
        /// controllers concurrently and skips any that are not found. It then creates forest
        /// recovery settings for each one, one after another, with the requested method.
        /// </summary>
        private async Task CreateLiveForestControllerSettingsAsync(ActionRequest request)
        {
            var method = request.GetParameter<controllerRecoveryMethod>("method");
            var controllers = request.GetCollectionParameter<softLink>("controllers");
            if (controllers?.Any() != true)
            {
                throw new BadRequestException(Resources.Errors.Forest_RecoveryControllerMissing);
            }

            var jobId = request.Path.LastKeyByType(jobType);
            if (string.IsNullOrEmpty(jobId))
            {
                throw new BadRequestException();
            }

            // Distinct relies on softLink's own equality here, whereas the live single-controller
            // variant removes duplicates by objectPath.
            var dcs = await Task.WhenAll(controllers.Distinct().Select(a => requestService.TryGetAsync<domainController>(a.objectPath)));

            // Only objectPath and objectType are loaded, which is all that is passed on to the
            // settings service.
            var job = await requestService.GetAsync<forestRecoveryJob>(GraphPath.Build(GraphPath.Jobs, jobId), new[] { "objectPath", "objectType" });

            var createdSettings = new List<restoreDCSettings>();
            foreach (var controller in dcs.Where(a => a != null))
            {
                createdSettings.Add(await controllerService.CreateForestRecoverySettingsAsync(controller.ConvertControllerInfo(), method, job, null));
            }

            // A result is returned only when exactly one settings object was created. For example,
            // two controllers requested with one not found still return that one, while two
            // created return no result.
            if (createdSettings.Count == 1)
            {
                request.SetResult(createdSettings.First());
            }

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Unlike the other creators, this does not check that backups were supplied; the list and
        /// the population method, defaulting to selectedBackups, go straight to the jobs service.
        /// </summary>
        private async Task CreateBackedUpForestControllerSettingsAsync(ActionRequest request)
        {
            var backups = request.GetCollectionParameter<softLink>("backups");
            var createMethod = request.GetParameter<planPopulationMethod>("populationMethod", planPopulationMethod.selectedBackups);
            var jobId = request.Path.LastKeyByType(jobType);
            if (string.IsNullOrEmpty(jobId))
            {
                throw new BadRequestException();
            }

            await forestJobsService.AddForestSettingsAsync(jobId, backups, createMethod);

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Live single-controller variant. Duplicates are removed by objectPath, and each found
        /// controller gets restore settings bound to the job key taken from the path.
        /// </summary>
        private async Task CreateLiveSingleControllerSettingsAsync(ActionRequest request)
        {
            var controllers = request.GetCollectionParameter<softLink>("controllers");
            if (controllers?.Any() != true)
            {
                throw new BadRequestException(Resources.Errors.Forest_RecoveryControllerMissing);
            }

            var jobId = request.Path.LastKeyByType(jobType);
            if (string.IsNullOrEmpty(jobId))
            {
                throw new BadRequestException();
            }

            var dcs = await Task.WhenAll(controllers.DistinctBy(a => a.objectPath).Select(a => requestService.TryGetAsync<domainController>(a.objectPath)));

            var createdSettings = new List<restoreDCSettings>();
            foreach (var controller in dcs.Where(a => a != null))
            {
                createdSettings.Add(await controllerService.CreateControllerRestoreSettingsAsync(controller.ConvertControllerInfo(), jobId));
            }

            if (createdSettings.Count == 1)
            {
                request.SetResult(createdSettings.First());
            }

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Backed-up variant. It loads persistentDomainController objects, the stored controller
        /// records, instead of live ones, then creates the same restore settings per controller.
        /// </summary>
        private async Task CreateBackedUpSingleControllerSettingsAsync(ActionRequest request)
        {
            var controllers = request.GetCollectionParameter<softLink>("controllers");
            if (controllers?.Any() != true)
            {
                throw new BadRequestException(Resources.Errors.Forest_RecoveryControllerMissing);
            }

            var jobId = request.Path.LastKeyByType(jobType);
            if (string.IsNullOrEmpty(jobId))
            {
                throw new BadRequestException();
            }

            var dcs = await Task.WhenAll(controllers.Distinct().Select(a => requestService.TryGetAsync<persistentDomainController>(a.objectPath)));

            var createdSettings = new List<restoreDCSettings>();
            // The explicit element type in foreach casts each loaded item to
            // persistentDomainController.
            foreach (persistentDomainController controller in dcs.Where(a => a != null))
            {
                createdSettings.Add(await controllerService.CreateControllerRestoreSettingsAsync(controller.ConvertControllerInfo(), jobId));
            }

            if (createdSettings.Count == 1)
            {
                request.SetResult(createdSettings.First());
            }

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Changes the recovery method of one settings entity. The key is the path's last key, not
        /// a key searched for by type.
        /// </summary>
        private async Task ChangeMethodAsync(ActionRequest request)
        {
            var method = request.GetParameter<controllerRecoveryMethod>("method");
            var settingsId = request.Path.LastKey;
            if (string.IsNullOrEmpty(settingsId))
            {
                throw new BadRequestException();
            }

            await controllerService.ChangeRecoveryMethodAsync(settingsId, method);
            request.SetHandlerId(Id);
        }

        /// <summary>
        /// The optional parameters default to null and DNS installation defaults to dontChange. All
        /// of them go to the jobs service by position, so their order must match its signature.
        /// </summary>
        private async Task SetRecoverySettingsAsync(ActionRequest request)
        {
            var method = request.GetParameter<controllerRecoveryMethod>("method");
            var memberName = request.GetParameter<string>("targetHostUserName", null);
            var memberPassword = request.GetParameter<string>("targetHostUserPassword", null);
            var dSRMPassword = request.GetParameter<string>("dSRMPassword", null);
            var dnsServerInstallation = request.GetParameter<dnsServerInstallationSettings>("dnsServerInstallation", dnsServerInstallationSettings.dontChange);
            var dnsServerAddress = request.GetParameter<string>("dNSClientServerAddress", null);
            var settingsId = request.Path.LastKey;
            if (string.IsNullOrEmpty(settingsId))
            {
                throw new BadRequestException();
            }

            await forestJobsService.ChangeForestSettingsAsync(settingsId,
                                                              method,
                                                              memberName,
                                                              memberPassword,
                                                              dSRMPassword,
                                                              dnsServerInstallation,
                                                              dnsServerAddress);
            request.SetHandlerId(Id);
        }

        /// <summary>
        /// The request path minus its action segment is the settings entity itself. That settings
        /// object is wrapped as a single "controllers" soft link inside ruleParameters. customRun
        /// is then executed on the job named by the settings' jobId. For example, settings with
        /// jobId "7" trigger customRun on the job with key 7 for just that controller.
        /// </summary>
        private async Task RunControllerRestoreAsync(ActionRequest request)
        {
            var settings = await requestService.GetAsync(request.Path.RemoveLastSegment().ToString(true));
            var parameters = new ruleParameters();
            parameters.Set("controllers", new[] { settings.ToSoftLink() });

            var pars = new Dictionary<string, object>
            {
                { "parameters", parameters },
            };

            var jobId = settings.Get<string>("jobId");
            await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.customRun"), pars);
            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Starts a forest recovery job. It returns silently, without marking the request handled,
        /// when the path type is not exactly the forest job type or no job key is present. Unless
        /// skipVerification is true, a job whose last verification is none or failure is rejected
        /// with BadRequestException.
        /// </summary>
        private async Task RunForestRestoreAsync(ActionRequest request)
        {
            if (request.Path.EntityType != forestJobType)
            {
                return;
            }

            var jobId = request.Path.LastKeyByType(recoveryJobType);
            if (string.IsNullOrEmpty(jobId))
            {
                return;
            }

            var skipVerification = request.GetParameter("skipVerification", false);
            if (!skipVerification)
            {
                var jp = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.activeDirectoryRecoveryJob");
                // Only the name, used in the error message, and the verification status are
                // loaded.
                var job = await requestService.GetAsync<activeDirectoryRecoveryJob>(jp, new[] { "objectName", "lastVerificationStatus" });
                if (job.lastVerificationStatus == executionResult.failure ||
                    job.lastVerificationStatus == executionResult.none)
                {
                    throw new BadRequestException(string.Format(Resources.Errors.Forest_PlanNotVerified, job.objectName));
                }
            }

            // The start action is executed on the plain job path, and its result becomes this
            // request's result.
            var jobPath = GraphPath.Build(GraphPath.Jobs, jobId);
            var result = await requestService.ExecuteActionAsync(GraphPath.Build(jobPath, "cyverex.graph.start"), null);
            request.SetResult(result);

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Creates the master controllers recovery job, then runs createFromBackup on its
        /// controllers collection with the restoreFromBackup method. When that action returns an
        /// inplaceRestoreSingleDCSettings and backups were given, only the first backup is assigned
        /// to those settings.
        /// </summary>
        private async Task CreateMasterControllersRecoveryJobAsync(ActionRequest request)
        {
            var controllers = request.GetCollectionParameter<softLink>("controllers");
            if (controllers?.Any() != true)
            {
                throw new BadRequestException(Resources.Errors.Forest_BackupControllerMissing);
            }

            // Optional parameter; when it is missing or empty, no backup is assigned.
            var backups = request.GetCollectionParameter<softLink>("backup");
            var job = await forestJobsService.CreateMasterControllerRecoveryJobAsync();
            var pars = new Dictionary<string, object>
            {
                { "controllers", controllers },
                { "method", controllerRecoveryMethod.restoreFromBackup },
            };
            var emptyRequest = await requestService.ExecuteActionAsync(GraphPath.Build(job.objectPath, "cyverex.graph.domainControllersRecoveryJob", "controllers", "createFromBackup"), pars);
            if (emptyRequest is inplaceRestoreSingleDCSettings newDcSettings && backups?.Any() == true)
            {
                var backup = await requestService.GetAsync<backupSet>(backups.First().objectPath);
                await controllerService.AssignBackupAsync(newDcSettings.objectPath, backup);
            }

            // The created job is returned, not the settings produced by the nested action.
            request.SetResult(job);

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Requires at least one backup. The population method defaults to selectedBackups, and the
        /// created job becomes the result.
        /// </summary>
        private async Task CreateCustomForestRecoveryJobAsync(ActionRequest request)
        {
            var backups = request.GetCollectionParameter<softLink>("backups");
            var populationMethod = request.GetParameter<planPopulationMethod>("populationMethod", planPopulationMethod.selectedBackups);
            if (backups?.Any() != true)
            {
                throw new BadRequestException(Resources.Errors.Forest_CreatePlanNoBackups);
            }

            var job = await forestJobsService.CreateCustomForestRecoveryJobAsync(backups, populationMethod);
            request.SetResult(job);

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Defaults are one controller per domain off, no forest, and the current time. The point
        /// in time is converted to UTC before it is passed on; for example, 12:00 at +02:00 becomes
        /// 10:00 UTC.
        /// </summary>
        private async Task CreateForestRecoveryJobAsync(ActionRequest request)
        {
            var oneControllerPerDomain = request.GetParameter("oneControllerPerDomain", false);
            var forest = request.GetParameter<string>("forest", null);
            var pointInTime = request.GetParameter("pointInTime", DateTimeOffset.UtcNow);

            var job = await forestJobsService.CreateForestRecoveryJobAsync(forest, pointInTime.UtcDateTime, oneControllerPerDomain);
            request.SetResult(job);

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// The subscription soft link is optional and is passed through as null when absent.
        /// </summary>
        private async Task CreateStandbyForestRecoveryJobAsync(ActionRequest request)
        {
            var oneControllerPerDomain = request.GetParameter("oneControllerPerDomain", false);
            var forest = request.GetParameter<string>("forest", null);
            var cloudSubscription = request.GetParameter<softLink>("subscription", null);

            var job = await forestJobsService.CreateStandbyForestRecoveryJobAsync(forest, oneControllerPerDomain, cloudSubscription);
            request.SetResult(job);

            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Builds HTML confirmation text: the requirements and no-locations messages, a link to
        /// file storages built for the current request context, and a learn-more line, separated
        /// with &lt;br&gt; tags.
        /// </summary>
        private void SetBackupLocationsConfirmationText(effectiveAnnotation actionAnnotation, RequestContext requestContext)
        {
            var noRequirementsText = Resources.Messages.Forest_RecoveryPlanReqsNotMet + "<br><br>" + Resources.Messages.Forest_RecoveryPlanNoLocations;
            var noBackupPlanText = $"{Resources.Messages.Forest_BackupPlanGoToStorages} " +
                                   $"{uriFormatter.BuildTypedReference(GraphPath.Storages, "cyverex.graph.fileStorage", Resources.Messages.Forest_BackupPlanStorages, requestContext)}";
            var confimationText = $"{noRequirementsText} {noBackupPlanText}" +
                $"<br><br>{Resources.Messages.Forest_RecoveryPlanLearnMore}";
            actionAnnotation.Set(ShortTerms.ConfirmationText, confimationText);
        }

        /// <summary>
        /// Standby counterpart of the confirmation text, with the standby messages and no storage
        /// link.
        /// </summary>
        private void SetStandbyBackupLocationsConfirmationText(effectiveAnnotation actionAnnotation, RequestContext requestContext)
        {
            var noRequirementsText = Resources.Messages.Forest_RecoveryPlanReqsNotMet + "<br><br>";
            var noBackupPlanText = Resources.Messages.Forest_StandbyRecoveryPlanNoLocations;
            var confimationText = $"{noRequirementsText} {noBackupPlanText}" +
                $"<br><br>{Resources.Messages.Forest_StandbyRecoveryPlanLearnMore}";
            actionAnnotation.Set(ShortTerms.ConfirmationText, confimationText);
        }

        /// <summary>
        /// SafeFormat inserts the link to the cloud subscriptions page into the no-subscriptions
        /// message, which becomes the whole confirmation text.
        /// </summary>
        private void SetStandbySubscirptionConfirmationText(effectiveAnnotation actionAnnotation, RequestContext requestContext)
        {
            var link = uriFormatter.BuildTypedReference(GraphPath.ManagedSubscriptions, "cyverex.graph.cloudSubscription", Resources.Messages.Forest_CloudService, requestContext);
            var noSubText = Resources.Messages.Forest_StandbyPlanNoSubscriptions.SafeFormat(link);
            actionAnnotation.Set(ShortTerms.ConfirmationText, noSubText);
        }
    }
}
