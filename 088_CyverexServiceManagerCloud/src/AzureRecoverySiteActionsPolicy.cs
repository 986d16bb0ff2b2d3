/*
 * Handles actions on cloud recovery sites, cloud subscriptions, forest recovery plans, file
 * storage and managed hosts by running the work in a pre-execution policy hook. PreExecuteAsync
 * matches each request against an action name and entity type, then sends it to one private
 * handler. Most handlers resolve the target entity from the request path, call a cloud service
 * located by subscription or site type, then store a result and this policy's Id on the request.
 * Deploy and redeploy actions do not provision directly: they fill a ruleParameters set and start
 * a system job built from the deploy-to-cloud template through RunDeployJobAsync.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cloud.Azure;
using Cyverex.ServiceManager.Cloud.AWS;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Cloud
{
    internal sealed class AzureRecoverySiteActionsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Entity types are resolved once in the constructor by qualified schema name;
        /// PreExecuteAsync pairs them with action names so that actions are matched against the
        /// entity type they are bound to.
        /// </summary>
        private readonly IEdmEntityType _cloudSubscriptionType;
        private readonly IEdmEntityType _azureSubscriptionType;
        private readonly IEdmEntityType _awsSubscriptionType;
        private readonly IEdmEntityType _cloudRecoverySiteType;
        private readonly IEdmEntityType _managedHostType;
        private readonly IEdmEntityType _forestRecoveryJobType;
        private readonly IEdmEntityType _fileStorageType;
        private readonly IRequestService _requestService;
        private readonly ICloudSiteNameGenerator _azureSiteNameGenerator;
        private readonly IAzureResourceService _azureResourceService;
        private readonly IAwsResourceService _awsResourceService;
        private readonly IJobServices _jobServices;
        private readonly IStorageServiceFactory _storageServiceFactory;
        private readonly ICloudServiceLocator _cloudServiceLocator;
        private readonly IForestJobsTemplates _forestJobsTemplates;
        private readonly IAzureStorageService _azureStorageService;
        private readonly IAwsStorageService _awsStorageService;
        /// <summary>
        /// Kept so AddAzureNetworkStorage and AddAwsS3NetworkStorage can look up the network
        /// storage entity type when each request runs.
        /// </summary>
        private readonly Schema.Contracts.ISchema _schema;

        /// <summary>
        /// Registers as an Action policy under a builtin id; that Id is what every handler writes
        /// with SetHandlerId to mark a request as handled here.
        /// </summary>
        public AzureRecoverySiteActionsPolicy(ILog logger, ISchema schema, 
            IRequestService requestService, 
            IAzureResourceService azureResourceService, 
            IAwsResourceService awsResourceService, 
            ICloudSiteNameGenerator azureSiteNameGenerator, 
            IStorageServiceFactory storageServiceFactory, 
            ICloudServiceLocator cloudServiceLocator, 
            IForestJobsTemplates forestJobsTemplates, 
            IAzureStorageService azureStorageService, 
            IAwsStorageService awsStorageService,
            IJobServices jobServices) : base(logger, PolicyType.Action, BuiltinPolicyId.AzureRecoverySiteActions)
        {
            this._requestService = requestService;
            this._azureResourceService = azureResourceService;
            this._awsResourceService = awsResourceService;
            this._jobServices = jobServices;
            this._cloudRecoverySiteType = schema.GetEntityType("cyverex.graph.cloudRecoverySite");
            this._managedHostType = schema.GetEntityType("cyverex.graph.managedHost");
            this._cloudSubscriptionType = schema.GetEntityType("cyverex.graph.cloudSubscription");
            this._azureSubscriptionType = schema.GetEntityType("cyverex.graph.azureSubscription");
            this._awsSubscriptionType = schema.GetEntityType("cyverex.graph.awsSubscription");
            this._forestRecoveryJobType = schema.GetEntityType("cyverex.graph.forestRecoveryJob");
            this._fileStorageType = schema.GetEntityType("cyverex.graph.fileStorage");
            this._azureSiteNameGenerator = azureSiteNameGenerator;
            this._storageServiceFactory = storageServiceFactory;
            this._cloudServiceLocator = cloudServiceLocator;
            this._schema = schema;
            this._forestJobsTemplates = forestJobsTemplates;
            this._azureStorageService = azureStorageService;
            this._awsStorageService = awsStorageService;
            _ = schema.GetBoundOperations(this._forestRecoveryJobType, false).SelectMany(x => x);
        }

        /// <summary>
        /// Tests action and type pairs in a fixed order, and the first match runs its handler.
        /// Three deploy actions on forest recovery jobs, site lifecycle actions on
        /// cloudRecoverySite, and host actions on managedHost each go to their own method. A
        /// request that matches no pair gets a completed task and is left unchanged, with no result
        /// and no handler id.
        /// </summary>
        public override Task PreExecuteAsync(ActionRequest request)
        {
            if (request.IsMatch("deploy", this._cloudRecoverySiteType))
            {
                return this.DeployToAzureAsync(request);
            }
            if (request.IsMatch("delete", this._cloudRecoverySiteType))
            {
                return this.DeleteSiteAsync(request);
            }
            if (request.IsMatch("shutdown", this._cloudRecoverySiteType))
            {
                return this.ShutdownSiteAsync(request);
            }
            if (request.IsMatch("start", this._cloudRecoverySiteType))
            {
                return this.StartSiteAsync(request);
            }
            if (request.IsMatch("createSiteStorage", this._cloudRecoverySiteType))
            {
                return this.CreateSiteStorageAsync(request);
            }
            if (request.IsMatch("getSubscriptions", this._azureSubscriptionType))
            {
                return this.GetAzureSubscriptionsAsync(request);
            }
            if (request.IsMatch("grant", this._azureSubscriptionType))
            {
                return this.GetGrantConsentUrlAsync(request);
            }
            if (request.IsMatch("getAccount", this._awsSubscriptionType))
            {
                return this.GetAwsAccountAsync(request);
            }
            if (request.IsMatch("deployAzureSite", this._forestRecoveryJobType))
            {
                return this.DeployToAzureForPlanAsync(request);
            }
            if (request.IsMatch("deployAwsSite", this._forestRecoveryJobType))
            {
                return this.DeployToAwsForPlanAsync(request);
            }
            if (request.IsMatch("redeployAzureSite", this._forestRecoveryJobType))
            {
                return this.ReDeployRecoverySiteForPlanAsync(request);
            }
            if (request.IsMatch("addAzureNetworkStorage", this._fileStorageType))
            {
                return this.AddAzureNetworkStorage(request);
            }
            if (request.IsMatch("addAwsS3NetworkStorage", this._fileStorageType))
            {
                return this.AddAwsS3NetworkStorage(request);
            }
            if (request.IsMatch("downloadLogs", this._managedHostType))
            {
                return this.DownloadLogsAsync(request);
            }
            if (request.IsMatch("deployAgent", this._managedHostType))
            {
                return this.DeployAgentAsync(request);
            }
            
            // Unmatched actions fall through untouched.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads only id and recoverySiteId for the host the action is bound to. The path minus its
        /// last segment (the action) addresses the host. TryGetAsync may return null, and in that
        /// case the method logs and throws BadRequestException rather than NotFound.
        /// </summary>
        private async Task<managedHost> RetrieveManagedHost(ActionRequest request)
        {
            string? hostEntity = request.Path.RemoveLastSegment().ToString(true);
            var host = await this._requestService.TryGetAsync<managedHost>(
                hostEntity,
                attributes: new[] { nameof(managedHost.id), nameof(managedHost.recoverySiteId) },
                flow: ExecutionFlow.SafePolicyNoExec);

            if (host == null)
            {
                this.logger.Warn($"Operation {request.Action} cannot be executed for missing entity: {hostEntity}");
                throw new BadRequestException();
            }

            return host;
        }

        /// <summary>
        /// Creates storage for a site through the storage service chosen by cloud type. The
        /// optional name parameter may be null and is passed through unchanged.
        /// </summary>
        private async Task CreateSiteStorageAsync(ActionRequest request)
        {
            var site = await this.GetSiteAsync(request);
            string? storageName = request.GetParameter<string>("name", null);

            // Picks the service by the expanded subscription's objectType and falls back to the
            // site's own objectType when the subscription is null.
            var service = this._cloudServiceLocator.GetCloudStorageService(site.subscription?.objectType ?? site.objectType);
            var fileStorage = await service.CreateSiteStorageAsync(site, storageName, request.ActionMessages);

            request.SetResult(fileStorage);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Loads the site the action is bound to with its subscription expanded, because callers
        /// pick the cloud service from subscription.objectType.
        /// </summary>
        private async Task<cloudRecoverySite> GetSiteAsync(ActionRequest request)
        {
            string? sitePath = request.Path.RemoveLastSegment().ToString(true);
            var recoverySite = await this._requestService.GetAsync<cloudRecoverySite>(sitePath,
                options: new[]
                {new ExpandOption(nameof(cloudRecoverySite.subscription))});
            return recoverySite;
        }

        /// <summary>
        /// Deploys the agent to the host only when the host has a recovery site. With an empty
        /// recoverySiteId the method returns without a result or handler id.
        /// </summary>
        private async Task DeployAgentAsync(ActionRequest request)
        {
            var host = await this.RetrieveManagedHost(request);
            if (!host.recoverySiteId.IsEmpty())
            {
                // The agent management service is resolved per recovery site, so hosts on
                // different sites can get different managers.
                var manager = await this._cloudServiceLocator.GetCloudAgentManagementServiceAsync(host.recoverySiteId);
                
                var status = await manager.DeployAsync(host.id!, request.ActionMessages, request.CancellationToken);

                request.SetResult(status);
                request.SetHandlerId(this.Id);
            }
        }

        /// <summary>
        /// Returns a URL for the host's logs under the required path parameter; a null or empty
        /// path throws before any service call. As in DeployAgentAsync, a host without a recovery
        /// site produces no result.
        /// </summary>
        private async Task DownloadLogsAsync(ActionRequest request)
        {
            var host = await this.RetrieveManagedHost(request);

            if (!host.recoverySiteId.IsEmpty())
            {
                string? path = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("path", null));
                var manager = await this._cloudServiceLocator.GetCloudAgentManagementServiceAsync(host.recoverySiteId);
                var url = await manager.RetrieveLogsAsync(host.id!, path, request.ActionMessages, request.CancellationToken);
                
                request.SetResult(url);
                request.SetHandlerId(this.Id);
            }
        }

        /// <summary>
        /// Requires shareName and a subscription link. Region, resourceGroup and storageAccount are
        /// optional and may reach CreateStorageAsync as null.
        /// </summary>
        private async Task AddAzureNetworkStorage(ActionRequest request)
        {
            var shareName = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("shareName", null));
            var subscriptionSoftLink = EnsureArg.IsNotNull(request.GetParameter<softLink>("subscription", null));
            var region = request.GetParameter<string>("region", null);
            var resourceGroup = request.GetParameter<string>("resourceGroup", null);
            var storageAccount = request.GetParameter<string>("storageAccount", null);
            
            // Guard: when the storage factory does not resolve the network storage entity type to
            // an INetworkStorageService, the action fails with NotFoundException before anything
            // is created.
            if (this._storageServiceFactory.GetByType(this._schema.GetEntityType("cyverex.graph.networkStorage")) is not INetworkStorageService)
            {
                throw new NotFoundException();
            }

            var stor = await this._azureStorageService.CreateStorageAsync(subscriptionSoftLink?.id, region, resourceGroup, storageAccount, shareName);
                                
            request.SetResult(stor);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Like AddAzureNetworkStorage but with no resourceGroup parameter, and storageAccount is
        /// required here (null or empty throws).
        /// </summary>
        private async Task AddAwsS3NetworkStorage(ActionRequest request)
        {
            var shareName = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("shareName", null));
            var subscriptionSoftLink = EnsureArg.IsNotNull(request.GetParameter<softLink>("subscription", null));
            var region = request.GetParameter<string>("region", null);
            var storageAccount = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("storageAccount", null));
            
            if (this._storageServiceFactory.GetByType(this._schema.GetEntityType("cyverex.graph.networkStorage")) is not INetworkStorageService)
            {
                throw new NotFoundException();
            }

            // Only the subscription id from the soft link is passed on, not the link itself.
            var stor = await this._awsStorageService.CreateStorageAsync(subscriptionSoftLink?.id, region, storageAccount, shareName);
                                
            request.SetResult(stor);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Requires accountName; appUrl may be null. The consent URL comes back wrapped in a
        /// webLink whose title is the account name.
        /// </summary>
        private async Task GetGrantConsentUrlAsync(ActionRequest request)
        {
            var accountName = request.GetParameter<string>("accountName", null);
            var appUrl = request.GetParameter<string>("appUrl", null);
            EnsureArg.IsNotNull(accountName);
                
            // The deployment service is chosen by the Azure subscription type name and not by a
            // loaded entity, since no subscription exists yet at consent time.
            var url = await this._cloudServiceLocator.GetCloudDeploymentService("cyverex.graph.azureSubscription")
                .GetGrantConsentUrlAsync(accountName, appUrl);
                                
            request.SetResult(new webLink
            {
                url = url,
                title = accountName
            });
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Lists subscriptions reachable with the given refresh token. A missing tenant or username
        /// becomes an empty string rather than null before the call.
        /// </summary>
        private async Task GetAzureSubscriptionsAsync(ActionRequest request)
        {
            var refreshToken = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("refreshToken", null));
            var tenant = request.GetParameter<string>("tenant", null) ?? "";
            var userName = request.GetParameter<string>("username", null) ?? "";
                
            var subscriptions = await this._azureResourceService.ListSubscriptionsAsync(userName, refreshToken, tenant);
                                
            request.SetResult(subscriptions);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Both accessKey and secret must be non-empty. The call lists subscriptions for those
        /// credentials and returns only the first one as the result.
        /// </summary>
        private async Task GetAwsAccountAsync(ActionRequest request)
        {
            var accessKey = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("accessKey", null));
            var secret = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("secret", null));
                
            var subscriptions = await this._awsResourceService.ListSubscriptionsAsync(accessKey, secret, null);
                                
            // First() throws InvalidOperationException if the list is empty, so no result is set
            // in that case.
            request.SetResult(subscriptions.First());
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Redeploys an existing site entity by starting the deploy job with only existingSite set.
        /// The site is read with four attributes under ConditionalPolicyExec.
        /// </summary>
        private async Task DeployToAzureAsync(ActionRequest request)
        {
            string? sitePath = request.Path.RemoveLastSegment().ToString(true);
            var recoverySite = await this._requestService.GetAsync<cloudRecoverySite>(sitePath, 
                attributes: new[] { nameof(cloudRecoverySite.id), nameof(cloudRecoverySite.objectName), nameof(cloudRecoverySite.objectPath), nameof(cloudRecoverySite.name) },
                flow: ExecutionFlow.ConditionalPolicyExec);

            var args = new ruleParameters();
            // Setting existingSite and no subscription or region fields marks this as a deployment
            // into a known site rather than a new one.
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.existingSite, recoverySite?.ToSoftLink());
            var job = await this.RunDeployJobAsync(recoverySite.name, args);

            request.SetResult(job);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// deleteResources defaults to true. In that case the cloud resources are removed first,
        /// while the site entity and its id still resolve, and then the entity itself is deleted.
        /// </summary>
        private async Task DeleteSiteAsync(ActionRequest request)
        {
            
            var deleteResources = request.GetParameter<bool>("deleteResources", true);
            if (deleteResources)
            {                
                var site = await this.GetSiteAsync(request);
                // If resource deletion throws, the await stops the method before DeleteAsync, so
                // the site entity remains.
                await this._cloudServiceLocator.GetCloudDeploymentService(site.subscription?.objectType ?? site.objectType)
                    .DeleteSiteResourcesAsync(site.id!, request.ActionMessages);
            }
            
            string? sitePath = request.Path.RemoveLastSegment().ToString(true);
            await this._requestService.DeleteAsync(sitePath);

            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// The optional wait flag (default false) is forwarded as waitForCompletion. The service is
        /// chosen by subscription type, falling back to the site type.
        /// </summary>
        private async Task ShutdownSiteAsync(ActionRequest request)
        {
            bool waitForCompletion = request.GetParameter("wait", false);
            var recoverySite = await this.GetSiteAsync(request);
            await this._cloudServiceLocator.GetCloudDeploymentService(recoverySite.subscription?.objectType ?? recoverySite.objectType)
                .ShutdownRecoverySiteAsync(recoverySite.id!, waitForCompletion, request.CancellationToken, request.ActionMessages);

            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Starts the site with a fixed false flag and without passing action messages; no result
        /// is set, only the handler id.
        /// </summary>
        private async Task StartSiteAsync(ActionRequest request)
        {
            var recoverySite = await this.GetSiteAsync(request);
            await this._cloudServiceLocator.GetCloudDeploymentService(recoverySite.subscription?.objectType ?? recoverySite.objectType)
                .StartRecoverySiteAsync(recoverySite.id!, false, request.CancellationToken);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Validates all parameters first, then the vnet range, then plan and subscription state,
        /// so bad input fails before any lookup. Subscription, region, resourceGroup, vmSize,
        /// vnetAddresses, adminUserName and adminPassword are required. siteAccessType defaults to
        /// publicIpAddresses and actionOnFailure to delete.
        /// </summary>
        private async Task DeployToAzureForPlanAsync(ActionRequest request)
        {
            var subscription_id = request.GetParameter<softLink>("subscription", null)?.id;
            // EnsureArg throws if the subscription link was missing, because the null-conditional
            // above yields null in that case.
            var subscription_Id = EnsureArg.IsNotNullOrEmpty(subscription_id);
            var region = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("region", null));
            var resourceGroup = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("resourceGroup", null));
            var vmSize = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("vmSize", null));
            var vnetAddresses = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("vnetAddresses", null));
            var adminUserName = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("adminUserName", null));
            var adminPassword = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("adminPassword", null));
            var siteAccessType = request.GetParameter<recoverySiteAccess>("siteAccessType", recoverySiteAccess.publicIpAddresses);
            var actionOnFailure = request.GetParameter<failedSiteAction>("actionOnFailure", failedSiteAction.delete);
            if (IpAddressHelper.SplitRange(vnetAddresses).Prefix > 24)
            {
                throw new BadRequestException(Errors.AzureSite_VnetAddressesShort);
            }

            // The plan is expanded with controllers and recoverySite; recoverySite is needed for
            // the already-deployed check below.
            var expand = new ExpandOption[] { new(nameof(forestRecoveryJob.controllers), nameof(forestRecoveryJob.recoverySite)) };
            var plan = await this._requestService.GetAsync<forestRecoveryJob>(request.Path.RemoveLastSegment().ToString(true), options: expand);
            // A plan may own only one site, so a plan that already has one is refused with its
            // name in the message.
            if (plan.recoverySite is not null)
            {
                throw new BadRequestException(Errors.AzureSite_AlreadyDeployed.SafeFormat(plan.name));
            }

            // The subscription id is resolved under the managed subscriptions path; TryGetAsync
            // returns null when it is absent, which becomes NotFoundException.
            var subscription = await this._requestService.TryGetAsync<cloudSubscription>(GraphPath.Build(GraphPath.ManagedSubscriptions, subscription_Id), flow: ExecutionFlow.ConditionalPolicyExec);
            if (subscription is null)
            {
                throw new NotFoundException(Errors.AzureSite_SubscriptionNotFound);
            }

            // The site name is generated from the forest name, or from the plan name when the plan
            // has no forestName.
            var siteName = await this._azureSiteNameGenerator.GenerateSiteNameAsync(plan.forestName ?? plan.name);

            // Each SetFullActionValue call writes one azureDeploymentActionConfig field, chosen by
            // the lambda, into the job arguments. recoveryPlan and siteName tie the new site back
            // to this plan.
            var args = new ruleParameters();
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.subscription, subscription.ToSoftLink());
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.region, region);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.resourceGroup, resourceGroup);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.vmSize, vmSize);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.vnetAddresses, vnetAddresses);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminUserName, adminUserName);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminPassword, adminPassword);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.siteAccessType, siteAccessType);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.recoveryPlan, plan?.ToSoftLink());
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.siteName, siteName);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.failedSiteAction, actionOnFailure);
            var job = await this.RunDeployJobAsync(siteName, args);

            request.SetResult(job);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Follows the same parameter rules, vnet prefix check, plan and subscription checks, and
        /// azureDeploymentActionConfig fields as DeployToAzureForPlanAsync, then starts the same
        /// deploy job through RunDeployJobAsync.
        /// </summary>
        private async Task DeployToAwsForPlanAsync(ActionRequest request)
        {
            var subscription_id = request.GetParameter<softLink>("subscription", null)?.id;
            var subscription_Id = EnsureArg.IsNotNullOrEmpty(subscription_id);
            var region = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("region", null));
            var resourceGroup = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("resourceGroup", null));
            var vmSize = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("vmSize", null));
            var vnetAddresses = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("vnetAddresses", null));
            var adminUserName = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("adminUserName", null));
            var adminPassword = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>("adminPassword", null));
            var siteAccessType = request.GetParameter<recoverySiteAccess>("siteAccessType", recoverySiteAccess.publicIpAddresses);
            var actionOnFailure = request.GetParameter<failedSiteAction>("actionOnFailure", failedSiteAction.delete);
            // Same rule as the Azure path: a prefix length above 24, such as /25, throws
            // BadRequestException.
            if (IpAddressHelper.SplitRange(vnetAddresses).Prefix > 24)
            {
                throw new BadRequestException(Errors.AzureSite_VnetAddressesShort);
            }

            var expand = new ExpandOption[] { new(nameof(forestRecoveryJob.controllers), nameof(forestRecoveryJob.recoverySite)) };
            var plan = await this._requestService.GetAsync<forestRecoveryJob>(request.Path.RemoveLastSegment().ToString(true), options: expand);
            // A plan that already owns a recovery site is refused here as well.
            if (plan.recoverySite is not null)
            {
                throw new BadRequestException(Errors.AzureSite_AlreadyDeployed.SafeFormat(plan.name));
            }

            var subscription = await this._requestService.TryGetAsync<cloudSubscription>(GraphPath.Build(GraphPath.ManagedSubscriptions, subscription_Id), flow: ExecutionFlow.ConditionalPolicyExec);
            if (subscription is null)
            {
                throw new NotFoundException(Errors.AzureSite_SubscriptionNotFound);
            }

            // Same naming rule: forestName if present, otherwise the plan name.
            var siteName = await this._azureSiteNameGenerator.GenerateSiteNameAsync(plan.forestName ?? plan.name);

            var args = new ruleParameters();
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.subscription, subscription.ToSoftLink());
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.region, region);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.resourceGroup, resourceGroup);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.vmSize, vmSize);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.vnetAddresses, vnetAddresses);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminUserName, adminUserName);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminPassword, adminPassword);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.siteAccessType, siteAccessType);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.recoveryPlan, plan?.ToSoftLink());
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.siteName, siteName);
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.failedSiteAction, actionOnFailure);
            var job = await this.RunDeployJobAsync(siteName, args);

            request.SetResult(job);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// The reverse of the deploy-for-plan checks: the plan must already have a recovery site,
        /// or BadRequestException is thrown. No deployment parameters are read from the request.
        /// </summary>
        private async Task ReDeployRecoverySiteForPlanAsync(ActionRequest request)
        {
            var expand = new ExpandOption[] { new(nameof(forestRecoveryJob.controllers), nameof(forestRecoveryJob.recoverySite)) };
            var plan = await this._requestService.GetAsync<forestRecoveryJob>(request.Path.RemoveLastSegment().ToString(true), options: expand);
            if (plan.recoverySite is null)
            {
                throw new BadRequestException(Errors.AzureSite_NotDeployed);
            }

            // Only recoveryPlan and existingSite are set, so the job works against the site the
            // plan already owns.
            var args = new ruleParameters();
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.recoveryPlan, plan?.ToSoftLink());
            args.SetFullActionValue<azureDeploymentActionConfig>(a => a.existingSite, plan?.recoverySite?.ToSoftLink());
            // The job instance is named after the existing site rather than a newly generated
            // name.
            var job = await this.RunDeployJobAsync(plan.recoverySite.name, args);

            request.SetResult(job);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Shared by all three deploy handlers. It gets the deploy-to-cloud executor job from the
        /// templates with update set to false, then starts a system job instance of it with the
        /// caller's arguments. The returned jobRecord is what callers set as the action result.
        /// </summary>
        private async Task<jobRecord> RunDeployJobAsync(string siteName, ruleParameters args)
        {
            this.logger.Info($"Deploying site {siteName}");

            var job = await this._forestJobsTemplates.CreateDeployToCloudExecutorJobAsync(update: false);
            // The instance name is the deploy-job message formatted with the site name, so each
            // run is labelled by the site it targets.
            var result = await this._jobServices.StartSystemJobAsync(job.id!, 
                string.Format(Messages.AzureSite_DeployJobInstanceName, siteName), 
                false, 
                args, 
                true);
            return result;
        }
    }
}
