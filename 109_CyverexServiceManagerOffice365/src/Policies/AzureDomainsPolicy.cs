/*
 * Keeps a Microsoft Graph domain's federationConfiguration child collection in step with the
 * domain itself by handling it outside the domain request body. On create, the configs are
 * stripped from the outgoing entry and created one by one under the domain path. On modify,
 * requested configs are diffed by id against the stored ones, and each is deleted, patched or
 * created through IRequestService. On delete, every stored config is removed before the domain
 * delete goes ahead. On search and get, federated domains get their configs attached, and
 * single-target annotation actions lose the navigation position hint when the domain is not
 * federated.
 */
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using MoreLinq.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed class AzureDomainsPolicy : Policy.Contracts.Policy
{
    #region Private Fields

    private readonly IRequestService requestService;

    private readonly IEdmNavigationProperty federationConfigProp;

    private readonly IEdmNavigationProperty configDnsProp;

    private readonly IEdmNavigationProperty verificationDnsProp;

    private readonly IEdmEntityType domainDnsRecordType;

    private readonly IEdmEntityType domainType;

    private readonly IEdmEntityType fedConfigTypeType;

    private readonly IGraphComparator graphComparator;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Registers as a pre-stage policy; the entity types and navigation properties are resolved
    /// once here by qualified name, and later handlers use the navigation property Name as the key
    /// into request entries.
    /// </summary>
    public AzureDomainsPolicy(ILog logger, ISchema schema, IGraphComparator graphComparator, IRequestService requestService) : base(logger, PolicyType.Pre, BuiltinPolicyId.AzureDomains)
    {
        domainType = schema.GetEntityType("microsoft.graph.domain");
        fedConfigTypeType = schema.GetEntityType("microsoft.graph.internalDomainFederation");
        federationConfigProp = schema.GetNavigationProperty(domainType, "federationConfiguration");
        domainDnsRecordType = schema.GetEntityType("microsoft.graph.domainDnsRecord");
        configDnsProp = schema.GetNavigationProperty(domainType, "serviceConfigurationRecords");
        verificationDnsProp = schema.GetNavigationProperty(domainType, "verificationDnsRecords");
        this.requestService = requestService;
        this.graphComparator = graphComparator;
    }

    #endregion Public Constructors

    #region Public Methods

    public async override Task PreCreateAsync(CreateRequest request)
    {
        // The pattern match passes only when the value under federationConfiguration is an
        // enumerable of GraphObject; an absent or differently typed value skips the whole block.
        if (request.GetEntry(federationConfigProp.Name) is IEnumerable<GraphObject> fedConfigs)
        {
            // Removes the nested configs from the domain entry before it is sent, since they are
            // created separately below under the domain's alternate key.
            UpdateOperation(l => l.Mode(UpdateMode.RemoveExistingProperty), federationConfigProp, request.Entry);

            string domainName = request.GetAlternateKey();

            // Creation is sequential; an exception stops the loop and propagates, leaving any
            // configs created before it in place.
            foreach (GraphObject? fedConfig in fedConfigs!)
            {
                await CreateFederationConfigAsync(domainName, fedConfig);
            }
        }

        // The verification and service configuration DNS record collections are handed to
        // DeleteDnsRecordsAsync when present as GraphObject enumerables.
        if (request.GetEntry(verificationDnsProp.Name) is IEnumerable<GraphObject> verificationRecords)
        {
            await DeleteDnsRecordsAsync(verificationRecords);
        }

        if (request.GetEntry(configDnsProp.Name) is IEnumerable<GraphObject> configRecords)
        {
            await DeleteDnsRecordsAsync(configRecords);
        }
    }

    public async override Task PreDeleteAsync(DeleteRequest request)
    {
        // The ToString(true) form of the path is the base that GraphPath.Build appends
        // federationConfiguration and the config id to.
        string domainPath = request.Path.ToString(true);
        // When the lookup fails, GetFederationConfigsAsync rethrows, so the delete does not go
        // ahead with configurations left behind.
        GraphObject[] fedConfigs = await GetFederationConfigsAsync(domainPath, true);
        // Deletes run one at a time, so the first failing delete propagates and the remaining
        // configs are left untouched.
        foreach (GraphObject fedConfig in fedConfigs!)
        {
            await DeleteFederationConfigAsync(domainPath, fedConfig.GetId());
        }
    }

    public async override Task PreModifyAsync(ModifyRequest request)
    {
        // Edits go to the pending update request's entry rather than to the ModifyRequest, because
        // that entry is what gets sent for the domain.
        UpdateEntityRequest updateRequest = GetUpdateRequest();
        GraphObject entry = updateRequest.Entry;
        if (entry.GetEntry(federationConfigProp.Name) is IEnumerable<GraphObject> newFedConfigs)
        {
            await UpdateFederationAsync(request, newFedConfigs);
            // The property is removed only after synchronization succeeds; if
            // UpdateFederationAsync throws, this line is not reached.
            entry.Remove(federationConfigProp.Name);
        }
    }

    public async override Task PreSearchAsync(SearchRequest request)
    {
        // AppendAll is honoured only when the request carries IClientOptions and the parameter
        // compares equal to "true".
        bool appendAll = request.Request is IClientOptions config && config.Params.GetValueOrDefault("AppendAll") == "true";

        if (appendAll || IsSelfSelect(federationConfigProp.Name))
        {
            // Fetch this item again because sometimes when listing domains, the items are not correctly updated.
            if (!request.PipelineState.HasFlag(PipelineState.Processed))
            {
                // The domain is fetched again once per request; marking PipelineState as Processed
                // keeps a later pass from refetching and overwriting the entry again.
                GetObjectRequest getRequest = request.ToRequest<GetObjectRequest>();
                GraphObject? newItem = await requestService.GetAsync(getRequest.Path, request, false);
                // Existing properties of the listed entry are replaced by those of the freshly
                // read object, and the response is rebuilt from it.
                UpdateOperation(f => f.Mode(UpdateMode.RemoveExistingProperty), _ => newItem!, request.Entry);
                request.Response = newItem?.ToResponse();
                request.PipelineState = PipelineState.Processed;
            }

            // Configs are queried only for domains whose authenticationType is Federated; the
            // lookup is passed as a delegate without rethrow, so a failed read yields an empty
            // array.
            if (IsFederatedDomain(request.Entry))
            {
                GetObjectsOperation(pb => pb.Filter(request.Filter), federationConfigProp, request.Entry, () => GetFederationConfigsAsync(request.Path.ToString(true)));
            }
        }
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        IGetResponse response = request.GetResponse();
        GraphObject item = response.Result.ToObject();
        // Nothing is attached unless the caller selected federationConfiguration and the fetched
        // domain is federated.
        if (!IsSelfSelect(federationConfigProp.Name))
        {
            return;
        }

        if (!IsFederatedDomain(item))
        {
            return;
        }

        // No filter builder is passed here, unlike the search path, which forwards the request
        // filter.
        GetObjectsOperation(null!, federationConfigProp, response.Result, () => GetFederationConfigsAsync(request.Path.ToString(true)));
    }

    public async override Task PreGetAsync(GetObjectRequest request)
    {
        bool skipPre = request.Request is IClientOptions config && config.Params.GetValueOrDefault("SkipPre") == "true";

        if (skipPre)
        {
            return;
        }

        if (IsSelfSelect(federationConfigProp.Name))
        {
            // Moving the stage to Post leaves the selection to PostGetAsync, which attaches
            // configs from the fetched response.
            request.Stage = ActionStage.Post;
        }
    }

    public override async Task PostExecuteAsync(ActionRequest request)
    {
        // Applies only to single-target annotation requests on the domain type.
        if (!request.IsMultiTarget && request.IsAnnotationRequest(domainType))
        {
            if (request.GetResponse()?.Result is IEnumerable<effectiveAnnotation> annotations)
            {
                effectiveAnnotation? domainFedAnnotation = annotations.GetTargetAnnotation("microsoft.graph.domain/federationConfiguration");
                if (domainFedAnnotation?.IsValueSet(ShortTerms.NavigationPropertyPosition) == true)
                {
                    // Issues an extra GET of the domain; when it is not federated, the navigation
                    // position annotation is removed so that property is not placed.
                    if (!(await IsFederatedAsync(request.Path)))
                    {
                        domainFedAnnotation?.Remove(ShortTerms.NavigationPropertyPosition);
                    }
                }
            }
        }
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Runs a delete pass, then an update-or-create pass, both matched by id. For example, with
    /// stored {A, B} and requested {B', C}: A is deleted, B is compared with B' and patched with
    /// only the changed properties, and C is created.
    /// </summary>
    private async Task UpdateFederationAsync(Request request, IEnumerable<GraphObject> fedConfigs)
    {
        string domainPath = request.Path.ToString(true);
        // This is a second read from the same path as domainPath. If the read fails, the exception
        // propagates and no configuration is changed.
        GraphObject[] existingConfigs = await GetFederationConfigsAsync(request.Path.ToString(true), true);

        // Delete
        foreach (GraphObject existingConfig in existingConfigs!)
        {
            string id = existingConfig.GetId();
            GraphObject? newConfigName = fedConfigs.FindById(id);
            // Check if deleted
            if (newConfigName == null)
            {
                try
                {
                    await DeleteFederationConfigAsync(domainPath, existingConfig.GetId());
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to delete fed config {existingConfig}", ex);
                    throw;
                }
                continue;
            }
        }

        // Update
        foreach (GraphObject fedConfig in fedConfigs)
        {
            string id = fedConfig.GetId();
            GraphObject? existingConfig = existingConfigs.FindById(id);
            // Check if updated
            if (existingConfig != null)
            {
                // The comparison is typed as microsoft.graph.domainFederationConfig; only its
                // collected changes decide whether a PATCH is sent.
                GraphCompareReport compare = graphComparator.CompareObjects(existingConfig, fedConfig, false, "microsoft.graph.domainFederationConfig", null, true);
                if (compare.CollectedChanges.Any())
                {
                    try
                    {
                        // The patch body holds just the changed property names, with values taken
                        // from the requested config.
                        GraphObject updated = new GraphObject();
                        foreach (GraphChange change in compare.CollectedChanges)
                        {
                            updated.Set(change.Property, fedConfig.Get(change.Property), true);
                        }

                        // An empty promptLoginBehavior is dropped only when other changes exist.
                        // Changes {displayName, promptLoginBehavior=""} send only displayName,
                        // while a lone empty promptLoginBehavior change is still sent.
                        if (updated.IsValueSet("promptLoginBehavior") && (updated.Get<string>("promptLoginBehavior")?.IsEmpty() == true && updated.Properties.Count > 1))
                        {
                            updated.Remove("promptLoginBehavior");
                        }

                        string path = GraphPath.Build(domainPath, "federationConfiguration", id);
                        await UpdateFederationConfigAsync(path, updated);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to update fed config {fedConfig}", ex);
                        throw;
                    }
                }
                // A matched config never falls through to creation, whether or not it changed.
                continue;
            }

            // Create
            try
            {
                await CreateFederationConfigAsync(domainPath, fedConfig);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to create fed config {fedConfig}", ex);
                throw;
            }
        }
    }

    private async Task<GraphObject> CreateFederationConfigAsync(string domainPath, GraphObject fedConfig)
    {
        logger.Info($"Creating fed config for {domainPath}: {fedConfig}");
        // Null-valued properties are dropped; ToArray snapshots the keys first so the property
        // collection is not modified while it is enumerated.
        fedConfig.Properties
            .Where(c => c.Value == null)
            .Select(c => c.Key).ToArray()
            .ForEach(n =>
            {
                fedConfig.Remove(n);
            });

        // Empty prompt-login and MFA behaviours are filled with fixed defaults before the POST.
        if (fedConfig.Get<string>("promptLoginBehavior").IsEmpty())
        {
            fedConfig.Set("promptLoginBehavior", "disabled", false);
        }

        if (fedConfig.Get<string>("federatedIdpMfaBehavior").IsEmpty())
        {
            fedConfig.Set("federatedIdpMfaBehavior", "acceptIfMfaDoneByFederatedIdp", false);
        }

        string federationConfigPath = GraphPath.Build(domainPath, "federationConfiguration");
        GraphObject created = await requestService.CreateAsync(federationConfigPath, fedConfig);
        // objectType is stripped from the created object, as it is from search results below.
        created.Remove("objectType");
        return created;
    }

    private async Task<GraphObject[]> GetFederationConfigsAsync(string domainPath, bool rethrow = false)
    {
        try
        {
            string path = GraphPath.Build(domainPath, "federationConfiguration");
            // Reads every config under the domain's federationConfiguration path.
            var items = await requestService.SearchAllAsync(path);
            items.ForEach(c => c.Remove("objectType"));
            return items?.ToArray()!;
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to retrieve federation configs {domainPath}", ex);
            // Reads call without rethrow and get an empty array; the delete and modify paths pass
            // true.
            if (rethrow)
            {
                throw;
            }
        }

        // A lookup failure is logged; the delete and modify paths rethrow it, while reads get an
        // empty array.
        return Array.Empty<GraphObject>();
    }

    private async Task<GraphObject> UpdateFederationConfigAsync(string path, GraphObject fedConfig)
    {
        logger.Info($"Updating fed config for {path}: {fedConfig}");
        await requestService.UpdateAsync(path, fedConfig);
        // The update response is not read; callers ignore the return value.
        return null!;
    }

    private Task DeleteFederationConfigAsync(string domainPath, string id)
    {
        string federationConfigPath = GraphPath.Build(domainPath, "federationConfiguration", id);
        logger.Info($"Deleting fed config for {federationConfigPath}");
        // Returns the request task directly, so a delete failure surfaces where the caller awaits
        // it.
        return requestService.DeleteAsync(federationConfigPath);
    }

    private async Task<bool> IsFederatedAsync(IRequestPath requestPath)
    {
        GraphObject? domain = await requestService.GetAsync(requestPath);
        return IsFederatedDomain(domain!);
    }

    private bool IsFederatedDomain(GraphObject domain)
    {
        // Federation is decided only by authenticationType matching Federated through the Is
        // extension.
        return (domain?.Get<string>("authenticationType")).Is("Federated");
    }

    private string GetFedConfigName(GraphObject config)
    {
        // Picks a label in this order: issuerUri, then displayName, then the object id.
        return config.Get<string>("issuerUri") ?? config.Get<string>("displayName") ?? config.GetId();
    }

    #endregion Private Methods
}
