/*
 * Acts as a policy that steps into requests before and after they run for cloud subscriptions,
 * recovery sites, file and network storages, settings and forest recovery jobs. After an
 * annotations request it trims and pre-fills the action forms: it picks deploy or redeploy actions
 * for a job and fills default resource group names, regions, VM sizes, passwords and
 * subscriptions. Before create and modify it validates credentials and site properties through a
 * deployment service chosen by object type, and points new credentials at a stored credential with
 * the same name. Before delete it refuses subscriptions still used by sites and saves data under
 * this policy's Id, which the after-delete hook reads to delete credentials and disconnect relays.
 * Before a search it answers four subscription navigations from lists the cloud resource service
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Cloud
{
    internal sealed partial class AzureRecoverySiteSystemPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        #region fields

        /// <summary>
        /// Base type for both subscription kinds; the four list navigations below are declared on
        /// it, so one field matches them for Azure and AWS subscriptions alike.
        /// </summary>
        private readonly IEdmEntityType _cloudSubscriptionType;
        private readonly IEdmEntityType _azureSubscriptionType;
        private readonly IEdmEntityType _awsSubscriptionType;
        private readonly IEdmEntityType _cloudRecoverySiteType;
        private readonly IEdmEntityType _forestRecoveryJobType;
        private readonly IEdmEntityType _fileStorageType;
        private readonly IEdmEntityType _networkStorageType;
        private readonly IEdmEntityType _awsS3StorageType;
        private readonly IEdmEntityType _componentSettingType;
        private readonly IEdmEntityType _networkSettingType;
        /// <summary>
        /// These navigations are compared by reference in PreSearchAsync to decide which live list
        /// to serve.
        /// </summary>
        private readonly IEdmNavigationProperty _azureLocationsNavigation;
        private readonly IEdmNavigationProperty _azureVMSizesNavigation;
        private readonly IEdmNavigationProperty _azureGroupsNavigation;
        private readonly IEdmNavigationProperty _azureStorageAccountNavigation;
        /// <summary>
        /// Declared on the standby forest recovery job type; sites reached through it already
        /// exist, so their deploy action is hidden.
        /// </summary>
        private readonly IEdmNavigationProperty _deployedSitesNavigation;
        private readonly IRequestService _requestService;
        /// <summary>
        /// Annotation targets of the deployAzureSite and deployAwsSite operations bound to
        /// forestRecoveryJob, matched against effectiveAnnotation.target when trimming actions.
        /// </summary>
        private readonly string[] _deploySiteActions;
        /// <summary>
        /// Annotation targets of redeployAzureSite only; these are removed while a job has no
        /// recovery site yet.
        /// </summary>
        private readonly string[] _redeploySiteActions;

        /// <summary>
        /// Applies an in-memory result list to a search request, used when a navigation is answered
        /// from cloud data.
        /// </summary>
        private readonly IRuntimeQuery _runtimeQuery;
        private readonly IPasswordGenerator _passwordGenerator;
        private readonly ICloudServiceLocator _cloudServiceLocator;
        private readonly ISchema _schema;
        private readonly IUpdateCloudNetworkSettings _updateNetworkSettings;

        #endregion

        /// <summary>
        /// Resolves every schema type, navigation and action target once, so the request hooks
        /// compare against cached objects instead of looking names up on each call.
        /// </summary>
        public AzureRecoverySiteSystemPolicy(
            log4net.ILog logger,
            ISchema schema,
            IRequestService requestService,
            IRuntimeQuery runtimeQuery,
            IUpdateCloudNetworkSettings updateNetworkSettings,
            IPasswordGenerator passwordGenerator,
            ICloudServiceLocator cloudServiceLocator)
            : base(logger, PolicyType.System, BuiltinPolicyId.AzureRecoverySiteSystem)
        {
            _schema = schema;
            _cloudServiceLocator = cloudServiceLocator;
            _requestService = requestService;
            _runtimeQuery = runtimeQuery;
            _passwordGenerator = passwordGenerator;
            // Each type is looked up by its full schema name; the hooks compare request entity
            // types against these with == or IsEqualOrDerivedFrom.
            _cloudRecoverySiteType = schema.GetEntityType("cyverex.graph.cloudRecoverySite");
            _cloudSubscriptionType = schema.GetEntityType("cyverex.graph.cloudSubscription");
            _azureSubscriptionType = schema.GetEntityType("cyverex.graph.azureSubscription");
            _awsSubscriptionType = schema.GetEntityType("cyverex.graph.awsSubscription");
            _forestRecoveryJobType = schema.GetEntityType("cyverex.graph.forestRecoveryJob");
            _fileStorageType = schema.GetEntityType("cyverex.graph.fileStorage");
            _networkStorageType = schema.GetEntityType("cyverex.graph.networkStorage");
            _awsS3StorageType = schema.GetEntityType("cyverex.graph.awsS3Storage");
            _componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
            _networkSettingType = schema.GetEntityType("cyverex.graph.networkSettings");
            
            // All four navigations are read from the cloud subscription base type, not from the
            // Azure subtype.
            _azureLocationsNavigation =
                schema.GetNavigationProperty(_cloudSubscriptionType, "locations");
            _azureVMSizesNavigation =
                schema.GetNavigationProperty(_cloudSubscriptionType, "vmSizes");
            _azureGroupsNavigation =
                schema.GetNavigationProperty(_cloudSubscriptionType, "resourceGroups");
            _azureStorageAccountNavigation =
                schema.GetNavigationProperty(_cloudSubscriptionType, "storageAccounts");

            _deployedSitesNavigation = schema.GetNavigationProperty(
                schema.GetEntityType("cyverex.graph.standbyForestRecoveryJob"), "deployedSites");

            _updateNetworkSettings = updateNetworkSettings;

            // SelectMany flattens the grouped bound operations of the job type into one sequence,
            // which both action lists below are filtered from.
            var enumerable = schema.GetBoundOperations(_forestRecoveryJobType, false).SelectMany(x => x);
            _deploySiteActions = enumerable.Where(x => x.Name == "deployAzureSite" || x.Name == "deployAwsSite").Select(x => x.GetAnnotationTarget()).ToArray();
            _redeploySiteActions = enumerable.Where(x => x.Name == "redeployAzureSite").Select(x => x.GetAnnotationTarget()).ToArray();
        }

        #region overrides

        /// <summary>
        /// Handles two kinds of responses: effective action annotations, edited per entity type,
        /// and property annotations of network storages.
        /// </summary>
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (request.Action.Is("effectiveActionAnnotations"))
            {
                // Leaves the response as is when it holds no annotation list.
                if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> annotations)
                {
                    return;
                }

                // The job is read from the parent path, since the last segment of an annotations
                // request names the annotation function, not the job.
                if (request.EntityType == _forestRecoveryJobType)
                {
                    // - removes the deploy or redeploy actions depending on whether the job has a recovery site
                    var job = await _requestService.TryGetAsync<forestRecoveryJob>(
                        request.Path.RemoveLastSegment().ToString(true),
                        new[] {"id", "forestName"},
                        new[] {new ExpandOption(new[] {"recoverySite"})});

                    // A job that can't be read keeps its full, unchanged action list.
                    if (job is null)
                    {
                        return;
                    }

                    // A job without a recovery site keeps deploy actions and loses redeploy; a job
                    // with one keeps redeploy and loses both deploy actions.
                    var actionsToRemove = job.recoverySite is null ? _redeploySiteActions : _deploySiteActions;

                    // Annotations whose target is in the chosen list are dropped; all others pass
                    // through.
                    annotations = annotations.Where(x => !actionsToRemove.Contains(x.target)).ToArray();

                    // The filtered list becomes the response before the defaults below are written
                    // into its parameter objects.
                    request.SetResult(annotations);

                    // Works on the filtered list, so when deploy actions were removed no
                    // deployAzureSite annotation is found and nothing is filled.
                    await this.AdjustDeployAzureSiteAction(annotations, job);

                    // Same as the call above for the deployAwsSite action.
                    await this.AdjustAwsAzureSiteAction(annotations, job);
                }
                else if (request.EntityType.IsEqualOrDerivedFrom(_cloudRecoverySiteType))
                {
                    // - hides the deploy action for deployed sites and sites of a standby forest
                    var deployAction = annotations.GetOperationAnnotation("cyverex.graph.deploy");

                    if (deployAction != null)
                    {
                        // True only when the path addresses many sites and the segment before the
                        // last is the deployedSites navigation, e.g. a standby job's deployedSites
                        // collection.
                        var removeDeployAction = request.Path.IsMultiTarget
                            && request.Path.GetSegments().SkipLast(1).LastOrDefault() is NavigationPropertySegment navigation
                            && navigation.NavigationProperty == _deployedSitesNavigation;

                        // A single site is checked through its isStanbyForest property read from
                        // the parent path; many sites outside deployedSites keep the action.
                        if (!removeDeployAction && !request.Path.IsMultiTarget)
                        {
                            removeDeployAction = await _requestService.GetPropertyAsync<bool>(
                                request.Path.RemoveLastSegment().ToString(true), "isStanbyForest");
                        }

                        // Only the single deploy annotation is removed, found by reference so
                        // other annotations are untouched.
                        if (removeDeployAction)
                        {
                            request.SetResult(
                                annotations.Where(a => !ReferenceEquals(a, deployAction)).ToArray());
                        }
                    }
                }
                else if (request.EntityType == _fileStorageType)
                {
                    // - sets default storage account names and subscriptions for the cloud storage actions
                    var azureNetworkStorageAction = annotations
                        .GetOperationAnnotation("cyverex.graph.addAzureNetworkStorage");

                    // The null-conditional chain yields null when the action is absent or has no
                    // parameter list; both cases skip the block.
                    var actionParameters = azureNetworkStorageAction
                        ?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);

                    if (actionParameters != null && actionParameters.Any())
                    {
                        // Current UTC time is used only for its date and time parts in the default
                        // name.
                        var guid = DateTime.UtcNow;

                        // adjusting azure file storage share name
                        var azureFileShare = actionParameters.FirstOrDefault(
                            a => a.GetName().Equals("storageAccount",
                                StringComparison.OrdinalIgnoreCase));

                        // Year, month, day, hour and minute are appended without padding, so month
                        // 3 and day 5 add "35" after the year.
                        azureFileShare?
                            .Set("defaultValue", $"cgfr{guid.Year}{guid.Month}{guid.Day}{guid.Hour}{guid.Minute}");

                        var subscriptionAttribute = actionParameters
                            .FirstOrDefault(a => a.GetName()
                                .Equals("subscription", StringComparison.OrdinalIgnoreCase));

                        if (subscriptionAttribute is not null)
                        {
                            // Takes the first Azure managed subscription's id, or null when none
                            // exists or the search fails.
                            var subscription = await GetAnySubscriptionIdAsync("objectType eq 'cyverex.graph.azureSubscription'");

                            subscriptionAttribute.Set(ShortTerms.DefaultValue, subscription);
                        }
                    }

                    // The AWS S3 action is handled the same way, with an AWS subscription default.
                    var awsNetworkStorageAction = annotations.GetOperationAnnotation("cyverex.graph.addAwsS3NetworkStorage");

                    actionParameters = awsNetworkStorageAction?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);

                    if (actionParameters != null && actionParameters.Any())
                    {
                        var guid = DateTime.UtcNow;

                        var s3Storage = actionParameters.FirstOrDefault(a => a.GetName().Equals("storageAccount", StringComparison.OrdinalIgnoreCase));

                        s3Storage?.Set("defaultValue", $"cgfr{guid.Year}{guid.Month}{guid.Day}{guid.Hour}{guid.Minute}");

                        var subscriptionAttribute = actionParameters.FirstOrDefault(a => a.GetName().Equals("subscription", StringComparison.OrdinalIgnoreCase));

                        if (subscriptionAttribute is not null)
                        {
                            var subscription = await GetAnySubscriptionIdAsync("objectType eq 'cyverex.graph.awsSubscription'");
                            subscriptionAttribute.Set(ShortTerms.DefaultValue, subscription);
                        }
                    }
                }
            }
            else if (RequestExtension.IsAnnotationRequest(request)
                     && request.GetResponse().Result is IEnumerable<effectiveAnnotation> propertyAnnotations
                     && request.EntityType == _networkStorageType)
            {
                // removes networkStorage.useWebApi from the form of non-cloud storages
                await OverridePropertyAnnotationsAsync(request.Path.RemoveLastSegment(),
                    propertyAnnotations);
            }
        }

        /// <summary>
        /// Fills default values into the deployAzureSite form parameters: resource group, VNet
        /// addresses, VM size, region, admin password and subscription.
        /// </summary>
        private async Task AdjustDeployAzureSiteAction(IEnumerable<effectiveAnnotation> annotations,
            forestRecoveryJob job)
        {
            var azureSiteAction = annotations.GetOperationAnnotation("cyverex.graph.deployAzureSite")?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);

            // The is true check treats a missing action and an empty parameter list the same:
            // nothing is set.
            if (azureSiteAction?.Any() is true)
            {
                var resourceGroupAttribute = azureSiteAction.FirstOrDefault(a => a.GetName().Equals("resourceGroup", StringComparison.OrdinalIgnoreCase));

                var cloudResourceNameGenerator = _cloudServiceLocator.GetCloudResourceNameGenerator("cyverex.graph.azureSubscription");

                // The group name is built from "RecoverySite-" plus the forest name, or the job
                // name when the forest name is null; the generator turns it into the final name.
                resourceGroupAttribute?.Set(ShortTerms.DefaultValue, cloudResourceNameGenerator.GenerateResourceGroupName("RecoverySite-" + (job.forestName ?? job.name)));

                var settingsLoader = _cloudServiceLocator.GetCloudSettingsLoader("cyverex.graph.azureSubscription");

                // Site defaults come from the Azure settings loader and feed the VNet, VM size and
                // region parameters below.
                var settings = await settingsLoader.GetDefaultSiteSetting();

                var vnetAttribuete = azureSiteAction.FirstOrDefault(a => a.GetName().Equals("vnetAddresses", StringComparison.OrdinalIgnoreCase));

                vnetAttribuete?.Set(ShortTerms.DefaultValue, settings.defaultVNet);

                var azureVMSizeAttribute = azureSiteAction.FirstOrDefault(a => a.GetName().Equals("vmSize", StringComparison.OrdinalIgnoreCase));

                azureVMSizeAttribute?.Set(ShortTerms.DefaultValue, settings.defaultVMSize);

                var azurelocationAttribute = azureSiteAction.FirstOrDefault(a => a.GetName().Equals("region", StringComparison.OrdinalIgnoreCase));

                azurelocationAttribute?.Set(ShortTerms.DefaultValue, settings.defaultRegion);

                var azurePasswordAttribute = azureSiteAction.FirstOrDefault(a => a.GetName().Equals("adminPassword", StringComparison.OrdinalIgnoreCase));

                // A fresh password is generated on each annotations request and also shown in the
                // tooltip through the message format.
                if (azurePasswordAttribute is not null)
                {
                    var password = _passwordGenerator.GenerateDefault();

                    azurePasswordAttribute.Set(ShortTerms.DefaultValue, password);

                    azurePasswordAttribute.Set(ShortTerms.Tooltip,
                        string.Format(Messages.RecoveryPlan_GeneratedPassword,
                            password));
                }

                var azureSubscriptionAttribute =
                    azureSiteAction.FirstOrDefault(a => a.GetName()
                        .Equals("subscription", StringComparison.OrdinalIgnoreCase));

                if (azureSubscriptionAttribute is not null)
                {
                    var subscription = await GetAnySubscriptionIdAsync("objectType eq 'cyverex.graph.azureSubscription'");

                    azureSubscriptionAttribute.Set(ShortTerms.DefaultValue,
                        subscription);
                }
            }
        }

        /// <summary>
        /// Fills the deployAwsSite form with the same parameter defaults, using the AWS name
        /// generator, settings loader and subscription filter.
        /// </summary>
        private async Task AdjustAwsAzureSiteAction(IEnumerable<effectiveAnnotation> annotations, forestRecoveryJob job)
        {
            var awsSiteAction = annotations.GetOperationAnnotation("cyverex.graph.deployAwsSite")?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);

            if (awsSiteAction?.Any() is true)
            {
                var resourceGroupAttribute = awsSiteAction.FirstOrDefault(a => a.GetName().Equals("resourceGroup", StringComparison.OrdinalIgnoreCase));

                var cloudResourceNameGenerator = _cloudServiceLocator.GetCloudResourceNameGenerator("cyverex.graph.awsSubscription");

                // Same naming rule as the Azure action: forest name, else job name, after
                // "RecoverySite-".
                resourceGroupAttribute?.Set(ShortTerms.DefaultValue, cloudResourceNameGenerator.GenerateResourceGroupName("RecoverySite-" + (job.forestName ?? job.name)));

                var settingsLoader = _cloudServiceLocator.GetCloudSettingsLoader("cyverex.graph.awsSubscription");

                // Loads AWS site defaults for VNet, VM size and region.
                var settings = await settingsLoader.GetDefaultSiteSetting();

                var vnetAttribuete = awsSiteAction.FirstOrDefault(a => a.GetName().Equals("vnetAddresses", StringComparison.OrdinalIgnoreCase));

                vnetAttribuete?.Set(ShortTerms.DefaultValue, settings.defaultVNet);

                var azureVMSizeAttribute = awsSiteAction.FirstOrDefault(a => a.GetName().Equals("vmSize", StringComparison.OrdinalIgnoreCase));

                azureVMSizeAttribute?.Set(ShortTerms.DefaultValue, settings.defaultVMSize);

                var azurelocationAttribute = awsSiteAction.FirstOrDefault(a => a.GetName().Equals("region", StringComparison.OrdinalIgnoreCase));

                azurelocationAttribute?.Set(ShortTerms.DefaultValue, settings.defaultRegion);

                var azurePasswordAttribute = awsSiteAction.FirstOrDefault(a => a.GetName().Equals("adminPassword", StringComparison.OrdinalIgnoreCase));

                if (azurePasswordAttribute is not null)
                {
                    var password = _passwordGenerator.GenerateDefault();

                    azurePasswordAttribute.Set(ShortTerms.DefaultValue, password);

                    azurePasswordAttribute.Set(ShortTerms.Tooltip, string.Format(Messages.RecoveryPlan_GeneratedPassword, password));
                }

                var azureSubscriptionAttribute = awsSiteAction.FirstOrDefault(a => a.GetName().Equals("subscription", StringComparison.OrdinalIgnoreCase));

                if (azureSubscriptionAttribute is not null)
                {
                    var subscription = await GetAnySubscriptionIdAsync("objectType eq 'cyverex.graph.awsSubscription'");

                    azureSubscriptionAttribute.Set(ShortTerms.DefaultValue, subscription);
                }
            }
        }

        /// <summary>
        /// Removes the form position of the useWebApi property for a single network storage that
        /// isn't a cloud storage, which hides it from the properties form.
        /// </summary>
        private async Task OverridePropertyAnnotationsAsync(IRequestPath storagePath, IEnumerable<effectiveAnnotation> annotations)
        {
            // Many storages at once have no single cloudStorage value to check, so the annotations
            // stay unchanged.
            if (storagePath.IsMultiTarget)
            {
                return;
            }

            const string useWebApiProperty = "cyverex.graph.networkStorage/useWebApi";

            var useWebApiAnnotation = annotations.GetTargetAnnotation(useWebApiProperty);

            // Stops when the property has no annotation or no form position, since there is
            // nothing to remove.
            if (useWebApiAnnotation is null || !useWebApiAnnotation.IsNotNullValue(ShortTerms.PropertiesFormPosition))
            {
                return;
            }

            var storageDefinition = await _requestService.TryGetAsync<networkStorage>(storagePath.ToString(true), new []{"cloudStorage"});

            // A storage that can't be read counts as non-cloud: only a cloudStorage value of true
            // keeps the form position.
            if (storageDefinition?.cloudStorage != true)
            {
                _ = useWebApiAnnotation.Remove(ShortTerms.PropertiesFormPosition);
            }
        }

        /// <summary>
        /// Returns the id of the first managed subscription that matches the OData filter, or null
        /// when none matches.
        /// </summary>
        private async Task<string?> GetAnySubscriptionIdAsync(string filter)
        {
            try
            {
                var subscription = await _requestService.SearchFirstAsync(
                    GraphPath.ManagedSubscriptions, new[] {"id"}, new[] {new FilterOption(filter)});

                return subscription?.GetId();
            }
            catch (Exception e)
            {
                // Errors are logged and turned into a null default, so a failed lookup never
                // breaks the annotations response.
                logger.Warn("Failed to set default subscription value. ", e);
            }

            return null;
        }

        /// <summary>
        /// Fills the computed portalLink and isRunning attributes of recovery sites, each only when
        /// the request asks for all attributes or names it.
        /// </summary>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(_cloudRecoverySiteType))
            {
                var site = request.GetResponse().Item;

                // The portal link comes from the resource service of the site's own object type,
                // so Azure and AWS sites each get their own format.
                if (request.Attributes.IsAllOrSelectedAnyOf("portalLink"))
                {
                    var url = await _cloudServiceLocator.GetCloudResourceService(site.GetObjectType()).GenerateSitePortalLinkAsync(site);

                    site.Set("portalLink", url);
                }

                // Running state is asked from the deployment service for the site id and honours
                // the request's cancellation token.
                if (request.Attributes.IsAllOrSelectedAnyOf("isRunning"))
                {
                    var isRunning = await _cloudServiceLocator.GetCloudDeploymentService(site.GetObjectType())
                            .IsStartedAsync(site.GetId(), request.CancellationToken);

                    site.Set("isRunning", isRunning);
                }
            }
        }

        /// <summary>
        /// Before an entity is created, validates subscription credentials, S3 storage credentials
        /// or recovery site properties, depending on the entity type.
        /// </summary>
        public override async Task PreCreateAsync(CreateRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(_cloudSubscriptionType))
            {
                if (request.Item != null)
                {
                    // The item's own object type picks the subtype, since the request may name
                    // only the cloud subscription base type.
                    var subscriptionType = _schema.GetEntityType(request.Item.GetObjectType());
                    // validates and stores the refreshToken of Azure subscription credentials
                    if (subscriptionType.IsEqualOrDerivedFrom(_azureSubscriptionType))
                    {
                        await CreateOrUpdateCredentials(request.Item, credentialType.azureResources, new[] {"refreshToken"});
                    }
                    // validates and stores the password of Aws subscription credentials
                    else if (subscriptionType.IsEqualOrDerivedFrom(_awsSubscriptionType))
                    {
                        await CreateOrUpdateCredentials(request.Item, credentialType.awsResources, new []{"password"});
                    }
                }
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(_fileStorageType))
            {
                if (request.Item != null)
                {
                    var storageType = _schema.GetEntityType(request.Item.GetObjectType());
                    // Only AWS S3 storages carry a credential to handle; other file storages pass
                    // through.
                    if (storageType.IsEqualOrDerivedFrom(_awsS3StorageType))
                    {
                        await CreateOrUpdateS3Credentials(request.Item);
                    }
                }
            }
            else if (IsRecoverySiteRequest(request))
            {
                // Recovery site properties are validated by the deployment service of the item's
                // object type; a failing check surfaces from here and stops the create.
                await _cloudServiceLocator.GetCloudDeploymentService(request.Item.GetObjectType())
                    .ValidateSiteProperties(request.Item);
            }
        }

        /// <summary>
        /// Reads the subscription's credentials attribute; when present, validates it with the
        /// service for the subscription type, then matches it to a stored credential.
        /// </summary>
        private async Task CreateOrUpdateCredentials(GraphObject subscription, credentialType credentialsType,
            IEnumerable<string> attributes)
        {
            var credentials = subscription.Get<connectionCredential>("credentials");

            if (credentials != null)
            {
                await _cloudServiceLocator.GetCloudDeploymentService(subscription.GetObjectType()).ValidateCredentials(credentials);

                await CreateOrUpdateCredentials(credentials, credentialsType, attributes);
            }
        }

        /// <summary>
        /// S3 storages keep their credential under "credential", singular, and are validated with
        /// the AWS subscription deployment service.
        /// </summary>
        private async Task CreateOrUpdateS3Credentials(GraphObject storage)
        {
            var credentials = storage.Get<connectionCredential>("credential");

            if (credentials != null)
            {
                // The AWS subscription type is used because the storage type has no deployment
                // service of its own.
                await _cloudServiceLocator.GetCloudDeploymentService("cyverex.graph.awsSubscription").ValidateCredentials(credentials);

                await CreateOrUpdateCredentials(credentials, credentialType.awsResources, new []{"password"});
            }
        }

        /// <summary>
        /// Sets a default type on an incoming credential and, when it has no id, links it to the
        /// stored credential with the same name and type.
        /// </summary>
        private async Task CreateOrUpdateCredentials(connectionCredential credentials, credentialType credentialsType, IEnumerable<string> attributes)
        {
            // An explicit type on the credential is kept; only undefined takes the default.
            if (credentials.type == credentialType.undefined)
            {
                credentials.type = credentialsType;
            }

            // A credential with an id is left as is; the search runs only for credentials
            // identified by name.
            if (string.IsNullOrEmpty(credentials.id))
            {
                // The name is escaped for OData, then the enum name is added, e.g. name eq 'prod'
                // and (type eq 'azureResources').
                var filter =
                    "name eq '"
                    + UriHelper.EscapeValue(credentials.name) + "'";

                filter += $" and (type eq '{credentialsType}')";

                var credentialsMetadata =
                    (await _requestService.SearchAllAsync(
                        GraphPath.Credentials, null, new QueryOption[] {new FilterOption(filter)})).FirstOrDefault();

                // With no match, the credential keeps its empty id and nothing is written here.
                if (credentialsMetadata != null)
                {
                    credentials.SetId(credentialsMetadata.GetId());

                    var attrs = new GraphObject();

                    // Only the listed secret attributes, refreshToken or password, are copied to
                    // the stored credential, so its other fields are left alone.
                    foreach (var attribute in attributes)
                    {
                        attrs.Set(attribute, credentials.Get(attribute));
                    }

                    await _requestService.UpdateAsync(credentialsMetadata.GetObjectPath(), attrs, true);
                }
            }
        }

        /// <summary>
        /// Validates updated recovery site properties with the deployment service for the site's
        /// type.
        /// </summary>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (IsRecoverySiteRequest(request))
            {
                if (request is UpdateEntityRequest update)
                {
                    var objectType = update.Item.GetObjectType();

                    // Partial updates may omit objectType, so the stored site is read to find
                    // which deployment service to use.
                    if (string.IsNullOrEmpty(objectType))
                    {
                        var path = GraphPath.Build(GraphPath.RecoverySites, update.EntityId);

                        var site = await _requestService.GetAsync(path, new [] {"objectType"});

                        objectType = site.GetObjectType();
                    }

                    await _cloudServiceLocator.GetCloudDeploymentService(objectType).ValidateSiteProperties(update.Item);
                }
            }
        }

        /// <summary>
        /// Refreshes cloud network settings after updates to network settings or to one component
        /// settings entry.
        /// </summary>
        public override Task PostModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest)
            {
                // && binds before ||, so this is (component settings with the fixed id) or (any
                // network settings entity).
                if (request.EntityType == _componentSettingType && request.Path.LastKey.IsIdEqual("88C035A4-0E02-498C-9118-C9689B2F3E83")
                    || request.EntityType == _networkSettingType)
                {
                    _updateNetworkSettings.UpdateNetworkSettings();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gathers data for PostDeleteAsync, since the deleted entity can't be read after the
        /// delete.
        /// </summary>
        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if (IsSubscriptionsRequest(request))
            {
                // Runs outside the try below, so a subscription still in use throws and the delete
                // stops.
                await DeleteSubscriptionReferenceCheckAsync(request);
                    
                try
                {
                    // Only the credentials id is saved; PostDeleteAsync reads it back under the
                    // same key.
                    var policyData = new GraphObject();

                    // saves an object to be received on the POST event
                    var subscription = await _requestService.GetAsync(
                        GraphPath.Build(GraphPath.ManagedSubscriptions, request.EntityId,
                            "credentials"), new[] {"id"});

                    policyData.Set("credentials", subscription);

                    // Stored under this policy's Id, so PostDeleteAsync finds it with
                    // GetPolicyData(Id).
                    request.SetPolicyData(Id, policyData);
                }
                catch (Exception e)
                {

                    logger.Warn("Failed to handle pre-delete action for " + request.EntityType.Name, e);
                }
            }
            else if (IsRecoverySiteRequest(request))
            {
                // Failures here are only logged; the delete goes on and PostDeleteAsync finds no
                // policy data.
                try
                {
                    var policyData = new GraphObject();

                    // saves an object to be received on the POST event
                    var recoverySites = await _requestService.GetAsync(
                        GraphPath.Build(GraphPath.RecoverySites, request.EntityId), new[] {"id", "objectType", "relayConnectionString"});

                    policyData.Set("recoverySites", recoverySites);

                    request.SetPolicyData(Id, policyData);
                }
                catch (Exception e)
                {

                    logger.Warn("Failed to handle pre-delete action for " + request.EntityType.Name, e);
                }
            }
        }

        /// <summary>
        /// Throws a bad request when recovery sites still use the subscription's resource group.
        /// </summary>
        private async Task DeleteSubscriptionReferenceCheckAsync(DeleteRequest request)
        {
            var managedSubscription = await _requestService.GetAsync<cloudSubscription>(GraphPath.Build(GraphPath.ManagedSubscriptions,
                request.EntityId), attributes: new[] { "credentials", "resourceGroup" });

            string resourceGroup = managedSubscription.Get<string>("resourceGroup");

            // A subscription without a resource group is never blocked by this check.
            if (!string.IsNullOrEmpty(resourceGroup))
            {
                // Matches sites by both subscription id and resource group name, escaped for
                // OData.
                var sites = await _requestService.SearchAllAsync<cloudRecoverySite>(GraphPath.RecoverySites, new[] { "id" }, new[]
                {
                    new FilterOption($"subscription/id eq {managedSubscription.Get<int>("id")} and resourceGroup eq '{UriHelper.EscapeValue(resourceGroup)}'")
                });

                // e.g. two matching sites for subscription 5 give "Subscription '5' is referenced
                // by '2' sites".
                if (sites.Any())
                {
                    var error = $"Subscription '{request.EntityId}' is referenced by '{sites.Count}' sites";

                    logger.Warn(error);

                    // Throwing stops the delete here and tells the caller which subscription is
                    // still in use and by how many sites.
                    throw new Common.Contracts.Exceptions.BadRequestException(error);
                }
            }
        }

        /// <summary>
        /// Deletes a credential unless other systems still reference it; any failure is logged
        /// instead of thrown.
        /// </summary>
        private async Task DeleteCredentialAsync(string credentialId)
        {
            try
            {
                var refs = await _requestService.SearchAllAsync(
                    new[] {GraphPath.Credentials, credentialId, "connectedSystems"},
                    new[] {"objectName"});

                // Any connected system keeps the credential alive; their names are only logged.
                if (refs.Any())
                {
                    var entryNames = string.Join(", ",
                        refs.Select(item => item.GetObjectName()));

                    logger.Info($"Credentials {credentialId} won't be deleted due to existing refs : {entryNames}");

                    return;
                }

                logger.Info($"Deleting credential {credentialId}.");

                await _requestService.DeleteAsync(
                    new[] {GraphPath.Credentials, credentialId});
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to delete a credential entity: {credentialId}", e);
            }
        }

        /// <summary>
        /// Uses the data saved in PreDeleteAsync to clean up after a site or subscription delete.
        /// </summary>
        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (IsRecoverySiteRequest(request))
            {
                if (request.GetPolicyData(Id) is GraphObject policyData)
                {
                    var recoverySites = policyData.Get<cloudRecoverySite>("recoverySites");

                    // Sites saved without a relay connection string have no remote relay to
                    // disconnect.
                    if (recoverySites?.relayConnectionString != null)
                    {
                        // removes the remote side of the relay
                        await _cloudServiceLocator.GetCloudDeploymentService(recoverySites.objectType)
                            .DisconnectRelayAsync(recoverySites.relayConnectionString);
                    }
                }
            }
            else if (IsSubscriptionsRequest(request))
            {
                logger.Info($"Managed subscription deletion cleanup. Id: {request.EntityId}");

                // When PreDeleteAsync failed, no policy data exists and the credentials stay.
                if (request.GetPolicyData(Id) is GraphObject policyData)
                {
                    // cleanup the subscription credential entities
                    var item = policyData.Get<GraphObject>("credentials");

                    if (item is not null)
                    {
                        await DeleteCredentialAsync(item.GetId());
                    }
                }
            }
        }

        /// <summary>
        /// Subtypes count too, so Azure and AWS subscription requests both match.
        /// </summary>
        private bool IsSubscriptionsRequest(Request request) => request.EntityType.IsEqualOrDerivedFrom(_cloudSubscriptionType);

        private bool IsRecoverySiteRequest(Request request) => request.EntityType.IsEqualOrDerivedFrom(_cloudRecoverySiteType);

        /// <summary>
        /// Serves four subscription navigations from live cloud lists and marks this policy as
        /// their handler.
        /// </summary>
        public override async Task PreSearchAsync(SearchRequest request)
        {
            if (request is SearchNavigationRequest navigation)
            {
                // Each branch takes the subscription key from the path, picks the resource service
                // for its type and applies the returned list to the request.
                if (navigation.Property == _azureLocationsNavigation)
                {
                    var cloudSubscriptionId = navigation.Path.LastKeyByType(_cloudSubscriptionType);

                    var resourceService = await GetResourceService(navigation);

                    _runtimeQuery.Apply(await resourceService.ListLocationsAsync(cloudSubscriptionId), request);

                    // Records this policy's Id as the request's handler once its results are
                    // applied.
                    request.SetHandlerId(Id);
                }
                else if (navigation.Property == _azureVMSizesNavigation)
                {
                    var cloudSubscriptionId = navigation.Path.LastKeyByType(_cloudSubscriptionType);

                    var resourceService = await GetResourceService(navigation);

                    _runtimeQuery.Apply(await resourceService.ListVMSizesAsync(cloudSubscriptionId), request);

                    request.SetHandlerId(Id);
                }
                else if (navigation.Property == _azureStorageAccountNavigation)
                {
                    var cloudSubscriptionId = navigation.Path.LastKeyByType(_cloudSubscriptionType);

                    var resourceService = await GetResourceService(navigation);

                    _runtimeQuery.Apply(await resourceService.ListStorageAccountsAsync(cloudSubscriptionId), request);

                    request.SetHandlerId(Id);
                }
                else if (navigation.Property == _azureGroupsNavigation)
                {
                    var cloudSubscriptionId = navigation.Path.LastKeyByType(_cloudSubscriptionType);

                    var resourceService = await GetResourceService(navigation);

                    _runtimeQuery.Apply(await resourceService.ListResourceGroupsAsync(cloudSubscriptionId), request);

                    request.SetHandlerId(Id);
                }
            }
        }

        /// <summary>
        /// Picks the cloud resource service for the subscription type found on the path.
        /// </summary>
        private async Task<ICloudResourceService> GetResourceService(SearchNavigationRequest request)
        {
            var objectType = await GetEntityTypeAsync(request.Path);

            return _cloudServiceLocator.GetCloudResourceService(objectType);
        }

        /// <summary>
        /// Finds the subscription type from a type cast on the path, or by reading the
        /// subscription's objectType.
        /// </summary>
        private async Task<string> GetEntityTypeAsync(IRequestPath path)
        {
            // Reverses the path, skips to the last navigation segment and takes the segment just
            // before it; for subscriptions/{id}/cast/locations that is the cast.
            var castSegment =
                path.GetSegments().Reverse().SkipWhile(x => x is not NavigationPropertySegment).Skip(1).FirstOrDefault();

            if (castSegment is TypeSegment typeSegment)
            {
                return typeSegment.EdmType.FullTypeName();
            }

            // Without a cast the stored subscription is read, which costs one more request.
            var subScriptionId = path.LastKeyByType(_cloudSubscriptionType);

            var subscription = await _requestService.GetAsync(
                GraphPath.Build(GraphPath.ManagedSubscriptions, subScriptionId), new[] {"id", "objectType"});

            return subscription.GetObjectType();
        }

        #endregion
    }
}
