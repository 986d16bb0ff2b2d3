/*
 * A custom policy that serves two kinds of history-record request itself through the audit
 * service. A search along the record's relatedAuditLogEvents navigation is answered by
 * GetRelatedEventsAsync. A rediscover action on a history record calls RediscoverInitiatorAsync.
 * The record type and the navigation property are resolved once in the constructor and compared by
 * reference on each request. The handler id is set before each service call.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Audit.Policies;

internal sealed class EventsDiscoveryPolicy : Policy.Contracts.Policy
{
    private readonly IEdmNavigationProperty property;
    private readonly IEdmEntityType recordType;
    private readonly IAuditService auditService;

    public EventsDiscoveryPolicy(ILog logger, ISchema schema, IAuditService auditService)
        : base(logger, PolicyType.Custom, BuiltinPolicyId.EventsDiscovery)
    {
        this.auditService = auditService;

        recordType = schema.GetEntityType("cyverex.graph.historyRecord");
        property = schema.GetNavigationProperty(recordType, "relatedAuditLogEvents");
    }

    public override async Task PreSearchAsync(SearchRequest request)
    {
        if (IsHandledRequest(request))
        {
            request.SetHandlerId(Id);

            // The key of the last path segment names the history record whose events are fetched.
            var result = await auditService.GetRelatedEventsAsync(request.Path.LastKey, request.QueryOptions);
            request.SetResult(result);
        }
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (request.EntityType == recordType && request.Action.Equals("rediscover", StringComparison.OrdinalIgnoreCase))
        {
            request.SetHandlerId(Id);

            await auditService.RediscoverInitiatorAsync(request.Path.LastKey);
        }
    }

    private bool IsHandledRequest(Request request)
    {
        return (request as SearchNavigationRequest)?.Property == property;
    }
}
