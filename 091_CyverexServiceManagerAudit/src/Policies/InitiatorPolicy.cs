/*
 * Serves the history record "initiator" navigation through a lookup service, and lets reads of
 * history records carry an expanded initiator. PreGetAsync answers a direct navigation to the
 * initiator itself and records this policy's Id as the handler. If the lookup fails, it falls back
 * to an object that holds only the stored initiator name. PreRead widens the field selection of
 * gets and searches so that PostGetAsync has the id, name and managed system id it needs.
 * PostGetAsync then looks up the initiator and attaches it to the returned record.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Audit.Policies;

internal sealed class InitiatorPolicy : Policy.Contracts.Policy
{
    private readonly IEdmNavigationProperty property;
    private readonly IInitiatorLookupService lookupService;
    private readonly IRequestService requestService;
    private readonly IEdmEntityType recordType;

    public InitiatorPolicy(ILog logger, ISchema schema, IInitiatorLookupService lookupService,
                           IRequestService requestService)
        : base(logger, PolicyType.Custom, BuiltinPolicyId.Initiator)
    {
        this.lookupService = lookupService;
        this.requestService = requestService;

        // The type and the property are resolved once here; IsInitiatorRequest compares by
        // reference against this property instance.
        recordType = schema.GetEntityType("cyverex.graph.historyRecord");
        property = schema.GetNavigationProperty(recordType, "initiator");
    }

    public override async Task PreGetAsync(GetObjectRequest request)
    {
        if (IsInitiatorRequest(request))
        {
            IRequestPath entityPath = request.Path.GetEntityPath();

            try
            {
                GraphObject? result = await lookupService.LookupAsync(entityPath);

                if (result == null)
                {
                    throw new InitiatorNotFoundException();
                }
                else if (string.IsNullOrEmpty(result.GetObjectPath()))
                {
                    string type = result.GetObjectType();
                    if (string.IsNullOrEmpty(type) || request.Path.IsCasted)
                    {
                        result.SetObjectPath(request.Path.ToString(true));
                    }
                    else
                    {
                        result.SetObjectPath(request.Path.ToString(true) + "/" + type);
                    }
                }

                request.SetResult(result);
            }
            catch
            {
                GraphObject? result = await CreateNameOnlyInitiatorObject(entityPath);
                if (result == null)
                {
                    throw;
                }

                request.SetResult(result);
            }

            request.SetHandlerId(Id);
        }
        else
        {
            PreRead(request);
        }
    }

    private async Task<GraphObject?> CreateNameOnlyInitiatorObject(IRequestPath path)
    {
        // Only "initiatorName" is requested. A null response, a missing name or an empty name all
        // yield null, which makes the caller rethrow.
        string? name = (await requestService.TryGetAsync(path.ToString(true), new[] { "initiatorName" }))
                       ?.Get<string>("initiatorName");
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var initiator = new GraphObject();
        initiator.SetObjectName(name);
        // The empty path marks an object that exists only by name.
        initiator.SetObjectPath(string.Empty);

        return initiator;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        PreRead(request);
        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (request.EntityType != recordType)
        {
            return;
        }

        // Enrichment runs only for single-entity gets where the caller originally asked to expand
        // the initiator.
        if (request is GetEntityRequest getRequest && request.Attributes.IsOriginallyExpanded("initiator"))
        {
            GraphObject record = getRequest.GetResponse().Item;
            string? initiatorId = record.Get("initiatorId", string.Empty);
            string name = record.Get("initiatorName", string.Empty);
            string? managedSystemId = record.GetManagedSystemId();
            // A lookup needs at least an id or a name. A record with neither is returned
            // unchanged.
            if (!string.IsNullOrEmpty(initiatorId) || !string.IsNullOrEmpty(name))
            {
                GraphObject? result =
                    await lookupService.LookupAsync(managedSystemId, initiatorId, name, null);
                if (result != null)
                {
                    if (string.IsNullOrEmpty(result.GetObjectPath()))
                    {
                        string type = result.GetObjectType();
                        if (string.IsNullOrEmpty(type) || request.Path.IsCasted)
                        {
                            result.SetObjectPath(GraphPath.Build(request.Path.ToString(true), "initiator"));
                        }
                        else
                        {
                            result.SetObjectPath(
                                GraphPath.Build(request.Path.ToString(true), "initiator", type));
                        }
                    }

                    record.Set("initiator", result, false);
                }
            }
        }
    }

    private void PreRead(ReadRequest request)
    {
        if (request.EntityType != recordType)
        {
            return;
        }

        // When the caller selected specific fields, the three source fields are added so
        // PostGetAsync can find them on the record even if they were not asked for.
        if (request.Attributes.IsExpanded("initiator") && request.Attributes.IsAnySelected)
        {
            request.Attributes.AddSelected("initiatorId");
            request.Attributes.AddSelected("initiatorName");
            request.Attributes.AddSelected("managedSystemId");
        }
    }

    private bool IsInitiatorRequest(Request request)
    {
        // The as-cast turns every other request kind into null before the reference comparison
        // with the stored property.
        return (request as GetNavigationRequest)?.Property == property;
    }
}
