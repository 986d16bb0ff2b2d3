/*
 * Intercepts three Active Directory actions before execution and answers them from lookup
 * services: lookupSid on partitions, getByIds on the root, and getLinks on directory objects or
 * any type derived from them. Each handler reads its parameters from the request and calls
 * ISidLookupService or IDirectoryLookupService. It then stores the result on the request and
 * records this policy's Id as the handler. The three action names differ, so at most one handler
 * runs per request. Requests with a non-matching entity type, or with a path outside Active
 * Directory, pass through untouched.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies;

internal sealed class LookupPolicy : Policy.Contracts.Policy
{
    /// <summary>
    /// These entity types are resolved once in the constructor and compared with ReferenceEquals. A
    /// match therefore requires the very same instance the schema returned here.
    /// </summary>
    private readonly IEdmEntityType domainType;
    private readonly IEdmEntityType rootType;
    private readonly IEdmEntityType dirObjType;
    private readonly ISidLookupService sidLookup;
    private readonly IDirectoryLookupService directoryLookup;

    public LookupPolicy(ILog logger, ISchema schema, ISidLookupService sidLookup, IDirectoryLookupService directoryLookup)
        : base(logger, PolicyType.PostProcessor, BuiltinPolicyId.AdLookup)
    {
        this.domainType = schema.GetEntityType("microsoft.ad.msAdPartition");
        this.rootType = schema.GetEntityType("microsoft.ad.msAdRoot");
        this.dirObjType = schema.GetEntityType("microsoft.ad.directoryObject");
        this.sidLookup = sidLookup;
        this.directoryLookup = directoryLookup;
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (ReferenceEquals(request.EntityType, this.domainType)
            && request.Action == "lookupSid"
            && request.Path.IsActiveDirectory())
        {
            await LookupSidAsync(request);
        }
        if (ReferenceEquals(request.EntityType, this.rootType)
           && request.Action == "getByIds"
            && request.Path.IsActiveDirectory())
        {
            await LookupIdsAsync(request);
        }
        if (request.Action == "getLinks" && request.Path.IsActiveDirectory())
        {
            // Unlike the other two actions, getLinks also accepts subtypes of directoryObject
            // through InheritsFrom.
            if (ReferenceEquals(request.EntityType, this.dirObjType) || request.EntityType.InheritsFrom(this.dirObjType))
            {
                await LookupLinksAsync(request);
            }
        }
    }

    private async Task LookupSidAsync(ActionRequest request)
    {
        var objectSid = request.GetParameter<string?>("objectSid", null);
        var lookupDeleted = request.GetParameter<bool>("lookupDeleted", false);
        var lookupPartialReplica = request.GetParameter<bool>("lookupPartialReplica", false);
        // A missing or empty SID is rejected before any lookup is attempted.
        if (String.IsNullOrEmpty(objectSid))
        {
            throw new BadRequestException();
        }
        var partitionId = request.Path.GetPartitionId();
        // The partition id is taken from the request path. lookupPartialReplica and lookupDeleted
        // default to false when the caller omits them.
        var result = await sidLookup.LookupAsync(partitionId!, objectSid, lookupPartialReplica, lookupDeleted, Array.Empty<string>());
        request.SetResult(result);
        request.SetHandlerId(Id);
    }

    private async Task LookupIdsAsync(ActionRequest request)
    {
        var ids = request.GetParameter<IEnumerable<string>?>("ids", null);
        var properties = request.GetParameter<IEnumerable<string>?>("properties", null);
        var partitionIds = request.GetParameter<IEnumerable<string>?>("partitionIds", null);
        var showDeleted = request.GetParameter<bool>("showDeleted", false);
        var forestId = request.GetParameter<string?>("forestId", null);
        // A null or empty id list short-circuits with an empty result, still recorded as handled
        // by this policy, without calling the directory service.
        if (ids == null || !ids.Any())
        {
            request.SetResult(Array.Empty<GraphObject>());
            request.SetHandlerId(Id);
            return;
        }
        var result = await directoryLookup.LookupIdsAsync(ids, properties, partitionIds, forestId, showDeleted);
        request.SetResult(result);
        request.SetHandlerId(Id);
    }

    private async Task LookupLinksAsync(ActionRequest request)
    {
        var linkProperty = request.GetParameter<string?>("linkProperty", null);
        var properties = request.GetParameter<IEnumerable<string>?>("properties", null);
        var useGlobalCatalog = request.GetParameter<bool>("useGlobalCatalog", false);
        var basePath = request.Path.GetParentPath();
        // When no linkProperty is given, it defaults to the navigation property that ends the
        // parent path. An action invoked on a navigation collection therefore looks up that
        // property's links. Any other parent path is a bad request.
        if (String.IsNullOrEmpty(linkProperty))
        {
            if (basePath.LastSegment is not NavigationPropertySegment navSegment)
            {
                throw new BadRequestException();
            }
            linkProperty = navSegment.NavigationProperty.Name;
        }
        // The parent path's string form serves as the base object for the link lookup, optionally
        // routed through the global catalog.
        var response = await directoryLookup.LookupLinksAsync(basePath.ToString(true), linkProperty, useGlobalCatalog, properties);
        request.SetResult(response);
        request.SetHandlerId(Id);
    }
}
