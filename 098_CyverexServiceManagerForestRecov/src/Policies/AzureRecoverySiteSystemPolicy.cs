/*
 * Adjusts requests for Azure subscriptions, Azure recovery sites and forest recovery jobs as they
 * pass through the policy pipeline. After action-annotation requests it hides either the deploy or
 * the redeploy site action, and it fills default values for deploy parameters. On reads it
 * computes the portal link and running state. On create and update it validates credentials and
 * site properties, and on navigation searches it answers location, VM size, storage account and
 * resource group lists from the Azure resource service. Deletion is split across two hooks:
 * PreDeleteAsync stores the data that will be gone afterwards as policy data keyed by this
 * policy's Id, and PostDeleteAsync reads it back to disconnect a relay or remove an unused
 * credential.
 */
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Agents.Contracts.Tasks.Invocation;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Services;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Retention.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Policies
{
    /// <summary>
    /// Object policy registered under the built-in AzureRecoverySiteSystem id; every hook first
    /// checks the request's entity type or navigation property against the schema objects resolved
    /// in the constructor, and ignores requests that match none of them.
    /// </summary>
    public sealed class AzureRecoverySiteSystemPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Schema types and navigation properties are resolved once and later compared by
        /// reference, with == against request.EntityType or sr.Property, or through
        /// IsEqualOrDerivedFrom.
        /// </summary>
        readonly IEdmEntityType _azureSubscriptionType;
        readonly IEdmEntityType _azureRecoverySiteType;
        readonly IEdmEntityType _forestRecoveryJobType;
        readonly IEdmNavigationProperty _azureLocationsNavigation;
        readonly IEdmNavigationProperty _azureVMSizesNavigation;
        readonly IEdmNavigationProperty _azureGroupsNavigation;
        readonly IEdmNavigationProperty _azureStorageAccountNavigation;
        readonly IEdmNavigationProperty _deployedSitesNavigation;

        readonly IRequestService _requestService;
        readonly IAzureDeploymentService _azureDeploymentService;
        readonly IAzureResourceService _azureResourceService;
        /// <summary>
        /// Annotation targets of the deployAzureSite and redeployAzureSite operations, compared
        /// with effectiveAnnotation.target when one of them is hidden.
        /// </summary>
        readonly string _deploySiteAction;
        readonly string _redeploySiteAction;
        readonly IRuntimeQuery _runtimeQuery;
        readonly IPasswordGenerator _passwordGenerator;
        readonly IAzureSiteNameGenerator _siteNameGenerator;

        public AzureRecoverySiteSystemPolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService,
            IAzureResourceService azureResourceService,
            IAzureDeploymentService azureService,
            IRuntimeQuery runtimeQuery,
            IPasswordGenerator passwordGenerator,
            IAzureSiteNameGenerator siteNameGenerator) : base(logger, Policy.Contracts.PolicyType.Object, BuiltinPolicyId.AzureRecoverySiteSystem)
        {
            _azureDeploymentService = azureService;
            _requestService = requestService;
            _runtimeQuery = runtimeQuery;
            _azureResourceService = azureResourceService;
            _passwordGenerator = passwordGenerator;
            _siteNameGenerator = siteNameGenerator;
            _azureRecoverySiteType = schema.GetEntityType("cyverex.graph.azureRecoverySite");
            _azureSubscriptionType = schema.GetEntityType("cyverex.graph.azureSubscription");
            _forestRecoveryJobType = schema.GetEntityType("cyverex.graph.forestRecoveryJob");
            _azureLocationsNavigation = schema.GetNavigationProperty(_azureSubscriptionType, "locations");
            _azureVMSizesNavigation = schema.GetNavigationProperty(_azureSubscriptionType, "vmSizes");
            _azureGroupsNavigation = schema.GetNavigationProperty(_azureSubscriptionType, "resourceGroups");
            _azureStorageAccountNavigation = schema.GetNavigationProperty(_azureSubscriptionType, "storageAccounts");
            _deployedSitesNavigation = schema.GetNavigationProperty(schema.GetEntityType("cyverex.graph.standbyForestRecoveryJob"), "deployedSites");

            // GetBoundOperations yields groups of operations, so they are flattened before the
            // first operation with each name is taken.
            var actions = schema.GetBoundOperations(_forestRecoveryJobType).SelectMany(x => x);
            _deploySiteAction = actions.FirstOrDefault(x => x.Name == "deployAzureSite").GetAnnotationTarget();
            _redeploySiteAction = actions.FirstOrDefault(x => x.Name == "redeployAzureSite").GetAnnotationTarget();
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Only responses to effectiveActionAnnotations are touched, and only when the result
            // really is a sequence of effectiveAnnotation; anything else returns untouched.
            if (!request.Action.Is("effectiveActionAnnotations")) return;
            var annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
            if (annotations == null) return;

            if (request.EntityType == _forestRecoveryJobType)
            {
                //hide the deploy action if the job already has a recovery site, otherwise hide the redeploy action

                var job = await _requestService.TryGetAsync<forestRecoveryJob>(request.Path.RemoveLastSegment().ToString(true),
                    select: new[] { "id", "forestName" }, expand: new[] { new ExpandOption("recoverySite") }, flow: ExecutionFlow.ForceRemote, ignoreIfFailed: true);
                // Removing the last path segment gives the job path. ignoreIfFailed lets the
                // lookup yield nothing instead of throwing, and then the annotations stay as they
                // are.
                if (job == null) return;

                var linkedsite = job.recoverySite;

                // A job that already has a recovery site loses the deployAzureSite annotation; a
                // job without one loses redeployAzureSite. Only the first annotation with that
                // target is removed.
                var actionToRemove = annotations.FirstOrDefault(x => x.target == (linkedsite != null ? _deploySiteAction : _redeploySiteAction));
                if (actionToRemove != null)
                {
                    // The filtered copy replaces the response, and the rest of this branch works
                    // on that copy, so parameter defaults are set on what the caller receives.
                    annotations = annotations.Where(a => a != actionToRemove).ToArray();
                    request.SetResult(annotations);
                }

                //set the default value for each param

                var deployAction = annotations.GetOperationAnnotation("cyverex.graph.deployAzureSite");

                // Parameters are GraphObjects read under ActionParameters; when the deploy
                // annotation or its parameter list is absent, no defaults are set.
                var parameters = deployAction?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);

                if (parameters != null && parameters.Any())
                {
                    var rgParam = parameters.FirstOrDefault(a => a.GetName().Equals("resourceGroup", StringComparison.OrdinalIgnoreCase));

                    if (rgParam != null)
                    {
                        // The forest name is preferred, with the job name as fallback; a forest
                        // named corp.local gives RecoverySite-corp.local, which the site name
                        // generator then turns into the suggested resource group name.
                        var rgName =$"RecoverySite-{job.forestName ?? job.name}";
                        rgParam.Set(ShortTerms.DefaultValue, _siteNameGenerator.GenerateResourceGroupName(rgName), asSystemData: false);
                    }

                    var passwordParam = parameters.FirstOrDefault(a => a.GetName().Equals("adminPassword", StringComparison.OrdinalIgnoreCase));

                    if (passwordParam != null)
                    {
                        // A new password is generated on every annotations request, and the same
                        // value is shown in the tooltip so the user can see what the default will
                        // be.
                        var generatedPassword = _passwordGenerator.GenerateDefault();
                        passwordParam.Set(ShortTerms.DefaultValue, generatedPassword, asSystemData: false);
                        passwordParam.Set(ShortTerms.Tooltip, string.Format(Messages.RecoveryPlan_GeneratedPassword, generatedPassword), asSystemData: false);
                    }

                    var subscriptionParam = parameters.FirstOrDefault(a => a.GetName().Equals("subscription", StringComparison.OrdinalIgnoreCase));

                    if (subscriptionParam != null)
                    {
                        //Define default stored subscription value
                        try
                        {
                            // The first managed subscription found becomes the default. Any
                            // failure here is logged as a warning and does not fail the
                            // annotations request.
                            var subscription = await _requestService.SearchFirstAsync(GraphPath.ManagedSubscriptions, select: new[] { "id" });

                            if (subscription != null)
                            {
                                subscriptionParam.Set(key: ShortTerms.DefaultValue, value: subscription.GetId());
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn($"Failed to set default subscription value. ", ex);
                        }
                    }                    
                }
            }
            else if (request.EntityType == _azureRecoverySiteType)
            {
                //ensure hide deploy action if the site is linked to a standby forest job
                var deployAction = annotations.GetOperationAnnotation("cyverex.graph.deploy");
                // For a recovery site, the deploy annotation is hidden when the site belongs to a
                // standby forest job; if the annotation is absent nothing is checked.
                if (deployAction != null)
                {
                    bool isStanbyForest = false;
                    //check if the path is action, check if referencing deployed sites
                    if (request.Path.IsMultiTarget 
                        && request.Path.GetSegments().SkipLast(1).LastOrDefault() is NavigationPropertySegment p
                        && p.NavigationProperty == _deployedSitesNavigation)
                    {
                        // For a multi-target path such as a standby job's deployedSites followed
                        // by the action segment, the segment before the last is the deployedSites
                        // navigation, so the sites are known to belong to a standby forest without
                        // a remote call.
                        isStanbyForest = true;
                    }

                    //Check the job  if it is linked to a standby forest
                    // Hide the deployAction if the job is the standyforest

                    if(!isStanbyForest && !request.Path.IsMultiTarget)
                    {
                        // For a single-target path, the path minus its last segment is read as the
                        // linked job, and its isStanbyForest flag is fetched remotely.
                        // Multi-target paths that are not under deployedSites skip this and keep
                        // the deploy action.
                        var linkedjobPath = request.Path.RemoveLastSegment().ToString(true);

                        isStanbyForest = await _requestService.GetPropertyAsync<bool>(linkedjobPath, "isStanbyForest", flow: ExecutionFlow.ForceRemote);
                    }                    

                    if (isStanbyForest)
                    {
                        request.SetResult(annotations.Where(a => a != deployAction).ToArray());
                    }
                }
            }
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // IsEqualOrDerivedFrom also accepts subtypes of the recovery site type.
            if (request.EntityType.IsEqualOrDerivedFrom(_azureRecoverySiteType))
            {
                var item = request.GetResponse().Item;
       
                // The link is built only when all attributes or portalLink itself were requested,
                // because building it can take up to two remote reads.
                if (request.Attributes.IsAllOrSelectedAnyOf("portalLink"))
                {
                    var url = await GeneratePortalUrlAsync(item);

                    var name = Messages.RecoverySite_OpenInAzurePortal;

                    // Both the URL and the label are HTML-encoded before being placed in the
                    // anchor, which opens in a new tab.
                    item.Set("portalLink", $"<a target=\"_blank\" href=\"{WebUtility.HtmlEncode(url)}\">{WebUtility.HtmlEncode(name)}</a>");
                }

                if (request.Attributes.IsAllOrSelectedAnyOf("isRunning"))
                {
                    // Running state comes from the deployment service by object id and passes on
                    // the request's cancellation token.
                    item.Set("isRunning", await _azureDeploymentService.IsStartedAsync(item.GetId(), request.CancellationToken));
                }
            }
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            if (IsSubscriptionsRequest(request))
            {
                var item = request.Item;

                // Credentials may be nested in the subscription create payload; without them only
                // the create proceeds unchanged.
                var credentials = item.Get<tokenCredential>("credentials", null);

                if (credentials != null)
                {
                    // Validation runs before anything else is changed, so an exception here stops
                    // the hook before the type is defaulted or an existing credential is patched.
                    await _azureDeploymentService.ValidateCredentials(credentials);

                    //Force type to azure
                    if (credentials.type == credentialType.Unknown)
                        credentials.type = credentialType.Azure;

                    //Save the refresh token to an existing credential with the same name

                    if (string.IsNullOrEmpty(credentials.id))
                    {
                        // A credential without an id is matched by name and Azure type, for
                        // example name eq 'ops' and (type eq 'Azure'); the name is escaped for the
                        // filter string.
                        string filter = $"name eq '{UriHelper.EscapeValue(credentials.name)}'";

                        filter += $" and ({nameof(credentials.type)} eq '{credentialType.Azure}')";

                        var existingCredentials = (await _requestService.SearchAllAsync(GraphPath.Credentials, filter: new[] { new FilterOption(filter) }, flow: ExecutionFlow.PreferRemote)).FirstOrDefault();

                        if (existingCredentials != null)
                        {
                            // The incoming credential takes the existing id, and only the refresh
                            // token is copied onto the stored credential through a patch.
                            credentials.SetId(existingCredentials.GetId());

                            var patch = new GraphObject();
                            patch.Set(nameof(credentials.refreshToken), credentials.refreshToken);

                            await _requestService.UpdateAsync(existingCredentials.GetObjectPath(), patch, true, ExecutionFlow.PreferRemote);
                        }
                    }
                }
            }
            else if (IsRecoverySiteRequest(request))
            {
                // Recovery sites are validated on create and, in PreModifyAsync, on update.
                await _azureDeploymentService.ValidateSiteProperties(request.Item);
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if(IsRecoverySiteRequest(request))
            {
                // Only UpdateEntityRequest carries an item to validate; other modify requests pass
                // through without validation.
                if(request is UpdateEntityRequest r)
                {
                  await  _azureDeploymentService.ValidateSiteProperties(r.Item);
                }
            }
        }

        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if (IsSubscriptionsRequest(request))
            {
                // The reference check runs outside the try block, so its failures propagate; when
                // sites reference the subscription it records a model error, and the credential
                // capture below still runs.
                await DeleteSubscriptionReferenceCheckAsync(request);

                try
                {
                    //keep the credential so it can be deleted after the subscription
                    var policyData = new GraphObject();

                    // The subscription's credential id must be read now, since after deletion the
                    // path no longer resolves; PostDeleteAsync uses it to clean up.
                    var credential = await _requestService.GetAsync(GraphPath.Build(GraphPath.ManagedSubscriptions, request.EntityId, "credentials"), select: new[] { "id" }, flow: ExecutionFlow.ForceRemote);

                    policyData.Set("credentials", credential);

                    // Stored under this policy's Id so PostDeleteAsync reads it back with the same
                    // key.
                    request.SetPolicyData(Id, policyData);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to handle pre-delete action for " + request.EntityType.Name, ex);
                }
            }
            else if (IsRecoverySiteRequest(request))
            {
                try
                {
                    //Fetch relay connection string to be disconnected after deletion
                    var policyData = new GraphObject();

                    // The relay connection string is captured before deletion under the
                    // recoverySites key, which PostDeleteAsync reads.
                    var site = await _requestService.GetAsync(GraphPath.Build(GraphPath.RecoverySites, request.EntityId), select: new[] { "id", "relayConnectionString" }, flow: ExecutionFlow.ForceRemote);

                    policyData.Set("recoverySites", site);

                    request.SetPolicyData(Id, policyData);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to handle pre-delete action for " + request.EntityType.Name, ex);
                }
            }
        }

        private async Task DeleteSubscriptionReferenceCheckAsync(DeleteRequest request)
        {
            var managedSubscription = await _requestService.GetAsync(GraphPath.ManagedSubscriptionById(
                request.EntityId), select: new[] { "credentials", "resourceGroup" });

            string resourceGroup = managedSubscription.Get<string>("resourceGroup");

            // A subscription without a resource group is never blocked by this check.
            if (!string.IsNullOrEmpty(resourceGroup))
            {
                // Counts sites that use the same subscription id and resource group; the group
                // name is escaped for the filter.
                var sites = await _requestService.SearchAllAsync(GraphPath.RecoverySites, filter: new[]
       {
                    new FilterOption($"subscription/id eq {managedSubscription.Get<int>("id")} and resourceGroup eq '{UriHelper.EscapeValue(resourceGroup)}'")
                }, select: new[] { ShortTerms.ObjectFullname });

                if (sites.Any())
                {
                    // For example, two matching sites for subscription 5 give "Subscription '5' is
                    // referenced by '2' sites".
                    var error = $"Subscription '{request.EntityId}' is referenced by '{sites.Count}' sites";

                    logger.Warn(error);
                    request.ModelState.AddModelError(request.EntityType.Name, error);

                    // The result is set to the entity type name paired with zero, alongside the
                    // model error.
                    request.SetResult((request.EntityType.Name, 0));
                }
            }
        }

        /// <summary>
        /// Deletes a credential only when no connected system still refers to it; every error is
        /// logged instead of thrown, so the subscription deletion has already gone through
        /// regardless.
        /// </summary>
        async Task DeleteCredentialAsync(string credentialId)
        {
            try
            {
                var listrefs = await _requestService.SearchAllAsync(new[] { GraphPath.Credentials, credentialId, "connectedSystems" }, select: new[] { "objectName" }, flow: ExecutionFlow.PreferRemote);
                if (listrefs.Any())
                {
                    // Referring objects are listed by name, for example "sub-a, sub-b", in the log
                    // line that explains why the credential stays.
                    var refitems = string.Join(", ", listrefs.Select(item => item.GetObjectName()));

                    logger.Info($"Credentials {credentialId} won't be deleted due to existing refs : {refitems}");
                    return;
                }

                logger.Info($"Deleting credential {credentialId}.");

                await _requestService.DeleteAsync(new[] { GraphPath.Credentials, credentialId }, ExecutionFlow.PreferRemote);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to delete a credential entity: " + credentialId, ex);
            }
        }

        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (IsRecoverySiteRequest(request))
            {
                // Policy data is missing when PreDeleteAsync's capture failed, and then there is
                // nothing to disconnect.
                var policyData = request.GetPolicyData(Id) as GraphObject;

                if (policyData != null)
                {
                    var site = policyData.Get<azureRecoverySite>("recoverySites", null);

                    // disconnect the relay if the site has a relay connection
                    if (site?.relayConnectionString != null)
                    {
                        // Only sites that had a relay connection string get a disconnect call.
                        await _azureDeploymentService.DisconnectRelayAsync(site.relayConnectionString);
                    }

                }
            }
            else if (IsSubscriptionsRequest(request))
            {
                //delete the credential if not referenced by other connected systems
                logger.Info($"Managed subscription deletion cleanup. Id: {request.EntityId}");

                var policyData = request.GetPolicyData(Id) as GraphObject;

                // The credential captured before deletion; when PreDeleteAsync failed to store it,
                // no cleanup is attempted.
                var credential = policyData?.Get<GraphObject>("credentials", null);

                if (credential != null)
                {
                    await DeleteCredentialAsync(credential.GetId());
                }
            }
        }

        private bool IsSubscriptionsRequest(Request request)
        {
            return request.EntityType.IsEqualOrDerivedFrom(_azureSubscriptionType);
        }

        private bool IsRecoverySiteRequest(Request request)
        {
            return request.EntityType.IsEqualOrDerivedFrom(_azureRecoverySiteType);
        }

        public override async Task PreSearchAsync(SearchRequest request)
        {
            // Only navigation searches are handled; plain searches and other navigation properties
            // pass through unchanged.
            if (!(request is SearchNavigationRequest sr)) return;

            if (sr.Property == _azureLocationsNavigation)
            {
                // The subscription key is taken from the path; the resource service's list is
                // applied to the request through the runtime query, and this policy's Id is
                // recorded as the handler. The three branches below follow the same steps for
                // their own lists.
                var subid = sr.Path.LastKeyByType(_azureSubscriptionType);
                _runtimeQuery.Apply(await _azureResourceService.ListLocationsAsync(subid), request);
                request.SetHandlerId(Id);
            }
            else if (sr.Property == _azureVMSizesNavigation)
            {
                var subid = sr.Path.LastKeyByType(_azureSubscriptionType);
                _runtimeQuery.Apply(await _azureResourceService.ListVMSizesAsync(subid), request);
                request.SetHandlerId(Id);
            }
            else if (sr.Property == _azureStorageAccountNavigation)
            {
                var subid = sr.Path.LastKeyByType(_azureSubscriptionType);
                _runtimeQuery.Apply(await _azureResourceService.ListStorageAccountsAsync(subid), request);
                request.SetHandlerId(Id);
            }
            else if (sr.Property == _azureGroupsNavigation)
            {
                var subid = sr.Path.LastKeyByType(_azureSubscriptionType);
                _runtimeQuery.Apply(await _azureResourceService.ListResourceGroupsAsync(subid), request);
                request.SetHandlerId(Id);
            }
        }


        /// <summary>
        /// Builds an Azure portal URL for a recovery site's resource group, using values already on
        /// the item when present and remote reads otherwise.
        /// </summary>
        async Task<string> GeneratePortalUrlAsync(GraphObject item)
        {
            var rg = item.Get<string>("resourceGroup", null);
            string subid = null;
            var subscription = item.Get<azureSubscription>("subscription", null);
            subid = subscription?.Get<string>("subscriptionId", null);

            // When either value is missing from the item, the site is read again with its
            // subscription expanded, and all three values are taken from that read.
            if (string.IsNullOrEmpty(rg) || string.IsNullOrEmpty(subid))
            {
                var site = await _requestService.GetAsync<azureRecoverySite>(GraphPath.Build(GraphPath.RecoverySites, item.GetId()), select: new[] { "resourceGroup" }, expand: new[] { new ExpandOption("subscription") },
                    flow: ExecutionFlow.PreferRemote);

                rg = site.resourceGroup;
                subid = site.subscription?.subscriptionId.ToString();

                subscription = site.subscription;
            }

            // The credential name comes from the subscription already held if it carries one;
            // otherwise the subscription is read again with its credentials expanded. Without a
            // subscription the link is built with an empty domain.
            var credentialName = subscription?.Get<connectionCredential>("credentials", null)?.GetName();

            if (string.IsNullOrEmpty(credentialName) && subscription != null)
            {
                var tenantDomain = await _requestService.GetAsync<azureSubscription>(GraphPath.Build(GraphPath.ManagedSubscriptions, subscription.GetId()), expand: new[] { new ExpandOption("credentials") },
                    flow: ExecutionFlow.PreferRemote);

                credentialName = tenantDomain?.credentials?.name;
            }

            var acountName = credentialName?.Contains("@") == true ? credentialName.Split("@")[1] : "";

            return $"https://portal.azure.com/#@{acountName}/resource/subscriptions/{subid}/resourceGroups/{rg}";
        }
    }
}
