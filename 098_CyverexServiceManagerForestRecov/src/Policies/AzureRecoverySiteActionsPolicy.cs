/*
 * Handles the Azure recovery site actions that the policy layer routes here: deploy, delete, shut
 * down and start a site, list subscriptions, build a consent link, and deploy or redeploy a site
 * for a forest recovery job. PreExecuteAsync matches the action name and the bound entity type,
 * then hands off to one private handler. Each deploy path puts the settings it needs into a
 * ruleParameters bag and passes it to RunDeployJobAsync, which starts a system job from the
 * deploy-to-Azure template. The handlers that finish without throwing mark the request with this
 * policy's Id, and some also set a result.
 */
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Paths;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.OData.Edm;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Resources;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Cyverex.ServiceManager.Common.Contracts;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.Azure.Management.Storage.Fluent;
using System;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts.Paths;
using Cyverex.ServiceManager.Resources.Extensions;

namespace Cyverex.ServiceManager.ForestRecovery.Policies
{
    /// <summary>
    /// Registered as an Action policy under the built-in AzureRecoverySiteActions id, so it runs in
    /// the pre-execute phase of bound actions.
    /// </summary>
    public sealed class AzureRecoverySiteActionsPolicy : global::Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// The three entity types are looked up once in the constructor by their qualified schema
        /// names and are then used only to match incoming actions and to pull site keys from
        /// request paths.
        /// </summary>
        private readonly IEdmEntityType _azureSubscriptionType;
        private readonly IEdmEntityType _azureRecoverySiteType;
        private readonly IEdmEntityType _forestRecoveryJobType;
        private readonly IRequestService _requestService;
        private readonly IForestJobsTemplates _forestJobsTemplates;
        private readonly IAzureDeploymentService _azureDeploymentService;
        private readonly IAzureSiteNameGenerator _azureSiteNameGenerator;
        private readonly IAzureResourceService _azureResourceService;
        private readonly IJobServices _jobServices;

        public AzureRecoverySiteActionsPolicy(ILog logger, ISchema schema, IRequestService requestService, IForestJobsTemplates forestJobsTemplates,
            IAzureResourceService azureResourceService, IAzureDeploymentService azureService, IAzureSiteNameGenerator azureSiteNameGenerator,
            IJobServices jobServices)
            : base(logger, Cyverex.ServiceManager.Policy.Contracts.PolicyType.Action, BuiltinPolicyId.AzureRecoverySiteActions)
        {
            _azureDeploymentService = azureService;
            _requestService = requestService;
            _forestJobsTemplates = forestJobsTemplates;
            _azureResourceService = azureResourceService;
            _jobServices = jobServices;

            _azureRecoverySiteType = schema.GetEntityType("cyverex.graph.azureRecoverySite");
            _azureSubscriptionType = schema.GetEntityType("cyverex.graph.azureSubscription");
            _forestRecoveryJobType = schema.GetEntityType("cyverex.graph.forestRecoveryJob");
            _azureSiteNameGenerator = azureSiteNameGenerator;
            var forestRecoveryJobActions = schema
                .GetBoundOperations(_forestRecoveryJobType, false)
                .SelectMany(x => x);
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. A request that matches none
        /// gets a completed task and no handler id, so this policy leaves it alone.
        /// </summary>
        public override Task PreExecuteAsync(ActionRequest request)
        {
            if (request.IsMatch("deploy", _azureRecoverySiteType))
            {
                return DeployToAzureAsync(request);
            }

            if (request.IsMatch("delete", _azureRecoverySiteType))
            {
                return DeleteSiteAsync(request);
            }

            if (request.IsMatch("shutdown", _azureRecoverySiteType))
            {
                return ShutdownSiteAsync(request);
            }

            if (request.IsMatch("start", _azureRecoverySiteType))
            {
                return StartSiteAsync(request);
            }

            // The subscription actions are matched on the subscription type, not the site type, so
            // they are bound to that entity.
            if (request.IsMatch("getSubscriptions", _azureSubscriptionType))
            {
                return GetAzureSubscriptionsAsync(request);
            }

            if (request.IsMatch("grant", _azureSubscriptionType))
            {
                return GetGrantConsentUrlAsync(request);
            }

            if (request.IsMatch("deployAzureSite", _forestRecoveryJobType))
            {
                return DeployToAzureForPlanAsync(request);
            }

            if (request.IsMatch("redeployAzureSite", _forestRecoveryJobType))
            {
                return ReDeployToAzureForPlanAsync(request);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only accountName is required. appUrl may be null and is passed through as is. The link's
        /// title is the account name.
        /// </summary>
        private async Task GetGrantConsentUrlAsync(ActionRequest request)
        {
            var accountName = request.GetParameter<string>("accountName");
            var appUrl = request.GetParameter<string>("appUrl");
            EnsureArg.IsNotNull(accountName);

            var model = new webLink()
            {
                url = await _azureDeploymentService.GetGrantConsentUrlAsync(accountName, appUrl),
                title = accountName
            };

            request.SetResult(model);
            request.SetHandlerId(Id);
        }

        private async Task GetAzureSubscriptionsAsync(ActionRequest request)
        {
            // The refresh token must be non-empty. A missing tenant or username becomes an empty
            // string before the call, so the service never gets null for either.
            var refreshToken = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("refreshToken"));
            var tenant = request.GetParameter<string>("tenant") ?? "";
            var username = request.GetParameter<string>("username") ?? "";
            var subscriptions = await _azureResourceService.ListSubscriptionsAsync(username, refreshToken, tenant);
            request.SetResult(subscriptions);
            request.SetHandlerId(Id);
        }

        private async Task DeployToAzureAsync(ActionRequest request)
        {
            // Dropping the last segment removes the action segment and leaves the site's own path,
            // in management form, for the lookup below.
            var parentPath = request.Path.RemoveLastSegment().ToString(isManagement: true);
            // Get the azure site name.
            var azureSite = await _requestService.GetAsync<azureRecoverySite>(parentPath,
                select: new[] { "id", "objectName", "objectPath", "name" },
                flow: ExecutionFlow.Supplementary);

            // Run the job.
            var args = new ruleParameters();
            // Only existingSite is set, so the job works from the stored site record and not from
            // the full configuration that DeployToAzureForPlanAsync supplies.
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.existingSite, azureSite?.ToSoftLink());
            var job = await RunDeployJobAsync(azureSite.name, args);
            request.SetResult(job);
            request.SetHandlerId(Id);
        }

        private async Task DeleteSiteAsync(ActionRequest request)
        {
            // deleteResources defaults to true. When it is false, only the stored site record is
            // removed and the Azure resources stay in place.
            if (request.GetParameter<bool>("deleteResources", true))
            {
                var siteName = request.Path.LastKeyByType(_azureRecoverySiteType);
                // Resources go first. If this call throws, the record delete below is never
                // reached and the site record stays.
                await _azureDeploymentService.DeleteSiteResourcesAsync(siteName, request.Messages);
            }

            var parentPath = request.Path.RemoveLastSegment().ToString(isManagement: true);
            // Deletes the site record itself, again taken as the request path minus its action
            // segment.
            await _requestService.DeleteAsync(parentPath, flow: ExecutionFlow.StopOnError);
            request.SetHandlerId(Id);
        }

        private async Task ShutdownSiteAsync(ActionRequest request)
        {
            // The site name is the last key in the request path that belongs to the site type.
            var siteName = request.Path.LastKeyByType(_azureRecoverySiteType);
            await _azureDeploymentService.ShutdownAzureSiteAsync(siteName, false, request.CancellationToken);
            request.SetHandlerId(Id);
        }

        private async Task StartSiteAsync(ActionRequest request)
        {
            // Mirrors ShutdownSiteAsync: same key lookup, same flag value and the request's
            // cancellation token.
            var siteName = request.Path.LastKeyByType(_azureRecoverySiteType);
            await _azureDeploymentService.StartAzureSiteAsync(siteName, false, request.CancellationToken);
            request.SetHandlerId(Id);
        }

        private async Task DeployToAzureForPlanAsync(ActionRequest request)
        {
            // Only the id of the subscription soft link is used, and it must be non-empty. The
            // seven values checked here are all required, while siteAccessType defaults to windows
            // and actionOnFailure defaults to leaveIncomplete.
            var subscriptionId = EnsureArg.IsNotNullOrEmpty(request.GetParameter<softLink>("subscription")?.id);
            var region = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("region"));
            var resourceGroup = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("resourceGroup"));
            var vmSize = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("vmSize"));
            var vnetAddresses = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("vnetAddresses"));
            var adminUserName = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("adminUserName"));
            var adminPassword = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("adminPassword"));
            var siteAccessType = request.GetParameter<azureRecoverySiteAccess>("siteAccessType", azureRecoverySiteAccess.windows);
            var failureAction = request.GetParameter<failedSiteAction>("actionOnFailure", failedSiteAction.leaveIncomplete);

            // The address range may have a prefix length of at most 24. A prefix of 16 passes; a
            // prefix of 26 leaves a range too small and is rejected before any lookup runs.
            if (IpAddressHelper.SplitRange(vnetAddresses).prefix > 24)
            {
                throw new BadRequestException(global::Cyverex.ServiceManager.Resources.Errors.AzureSite_VnetAddressesShort);
            }

            // Ensure that recovery isn't deployed.
            var options = new ExpandOption[] { new ExpandOption(new[] { "controllers", "recoverySite" }) };
            // Expanding recoverySite fills that property so the already-deployed check below can
            // see it. The job's path is the request path minus its action segment.
            var recoveryJob = await _requestService.GetAsync<forestRecoveryJob>(request.Path.RemoveLastSegment().ToString(isManagement: true),
                options: options,
                flow: ExecutionFlow.Supplementary);
            if (recoveryJob.recoverySite != null)
            {
                // One forest recovery job can have only one deployed site. The error message
                // carries the job name.
                throw new BadRequestException(global::Cyverex.ServiceManager.Resources.Errors.AzureSite_AlreadyDeployed.SafeFormat(recoveryJob.name));
            }

            // Get the subscription.
            var subscription = await _requestService.TryGetAsync<azureSubscription>(GraphPath.Build(GraphPath.ManagedSubscriptions, subscriptionId), flow: ExecutionFlow.Supplementary,
                allowNone: true);

            // Ensure subscription exists.
            if (subscription is null)
            {
                // TryGetAsync with allowNone returns null when no subscription exists, and that
                // null is reported here as not found.
                throw new NotFoundException(global::Cyverex.ServiceManager.Resources.Errors.AzureSite_SubscriptionNotFound);
            }

            // The forest name is preferred and the job name is the fallback only when forestName
            // is null. An empty forest name is still passed through.
            var siteName = await _azureSiteNameGenerator.GenerateSiteNameAsync(recoveryJob.forestName ?? recoveryJob.name);

            // Run the job.
            var args = new ruleParameters();
            // Each validated parameter goes into its own azureDeploymentActionConfig field, so the
            // deploy job gets the full site configuration from this one bag.
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.subscription, subscription?.ToSoftLink());
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.region, region);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.resourceGroup, resourceGroup);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.vmSize, vmSize);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.vnetAddresses, vnetAddresses);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminUserName, adminUserName);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminPassword, adminPassword);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.siteAccessType, siteAccessType);
            // The recoveryPlan link ties the new site to this recovery job. The generated site
            // name is used both here and in the job instance name.
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.recoveryPlan, recoveryJob?.ToSoftLink());
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.siteName, siteName);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.failedSiteAction, failureAction);

            var job = await RunDeployJobAsync(siteName: siteName, args);
            request.SetResult(job);
            request.SetHandlerId(Id);
        }

        private async Task ReDeployToAzureForPlanAsync(ActionRequest request)
        {
            // Get the site name.
            var options = new ExpandOption[] { new ExpandOption(new[] { "controllers", "recoverySite" }) };
            var recoveryJob = await _requestService.GetAsync<forestRecoveryJob>(request.Path.RemoveLastSegment().ToString(isManagement: true),
                options: options,
                flow: ExecutionFlow.Supplementary);

            // This is the reverse of the deploy check: redeploying needs a site already linked to
            // the job, and recoverySite is filled by the same expand options.
            if (recoveryJob.recoverySite is null)
            {
                throw new BadRequestException(global::Cyverex.ServiceManager.Resources.Errors.AzureSite_NotDeployed);
            }

            // Run the job.
            var args = new ruleParameters();
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.recoveryPlan, recoveryJob?.ToSoftLink());
            // Passing both links tells the job which plan and which existing site to rebuild. No
            // new name or configuration is generated here.
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.existingSite, recoveryJob?.recoverySite?.ToSoftLink());

            // The job instance is named after the existing site, so a redeploy shows up under the
            // same site name.
            var job = await RunDeployJobAsync(siteName: recoveryJob.recoverySite.name, args);
            request.SetResult(job);
            request.SetHandlerId(Id);
        }
        #region Private Methods
        /// <summary>
        /// Runs an Azure deployment job.
        /// </summary>
        /// <param name="siteName">Site name.</param>
        /// <param name="args">Job arguments.</param>
        private async Task<jobRecord> RunDeployJobAsync(string siteName, ruleParameters args)
        {
            // The site name is logged before the template is fetched, so it appears even if
            // starting the job later fails.
            logger.Info("Deploying site " + siteName);
            // The template is requested on every deploy call and only its id is used below.
            var deploymentJobTemplate = await _forestJobsTemplates.CreateDeployToAzureExecutorJobAsync(false);
            // The instance name comes from the AzureSite_DeployJobInstanceName message with the
            // site name inserted. The returned jobRecord is what each deploy handler sets as the
            // request result.
            return await _jobServices.StartSystemJobAsync(deploymentJobTemplate.id,
                string.Format(Messages.AzureSite_DeployJobInstanceName, siteName),
                args, true);
        }
        #endregion
    }
}
