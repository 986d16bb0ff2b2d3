/*
 * Merges the separately stored CAS mailbox settings into mailbox reads and splits them out of
 * mailbox updates. On reads, PostGetAsync fetches the CAS mailbox for the returned mailbox and
 * copies every mapped CAS property onto it, but only when the caller selected at least one of
 * those properties. On updates, PreModifyAsync removes the mapped CAS properties from the mailbox
 * payload and sends them as a separate update to the CAS mailbox path. If nothing else is left, it
 * marks the request with this policy's id.
 */
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Exchange.Policies;

public sealed class CasMailboxPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
{
    private readonly IEdmEntityType mailboxType;
    private readonly IExchangeSchema exchangeSchema;
    private readonly IRequestService requestService;
    /// <summary>
    /// Property names whose null values are dropped rather than sent in a CAS update; lookups
    /// ignore case.
    /// </summary>
    readonly HashSet<string> notNullableProps;

    public CasMailboxPolicy(ILog logger, ISchema schema, IExchangeSchema exchangeSchema, IRequestService requestService)
        : base(logger, PolicyType.PreOperation, BuiltinPolicyId.CasMailboxProps)
    {
        this.requestService = requestService;
        this.exchangeSchema = exchangeSchema;
        mailboxType = schema.GetEntityType("microsoft.exo.mailbox");
        notNullableProps = new(new[] { "imapMessagesRetrievalMimeFormat", "popMessagesRetrievalMimeFormat" }, StringComparer.OrdinalIgnoreCase);
    }

    public async override Task PostGetAsync(GetObjectRequest request)
    {
        // Only top-level reads of the mailbox type on an Office path are merged, so nested or
        // child requests are not enriched again.
        if (request.ParentRequest != null || request.EntityType != mailboxType
            || request.Path.IsOfficePath() == false || IsMergedMbxAttrRequested(request) == false)
            return;

        var tenantId = request.Path.GetTenantId();
        var mbx = request.GetResponse().Item;
        // TryGetAsync returning null leaves the mailbox unchanged instead of failing the read.
        var casMbx = await requestService.TryGetAsync(PathHelper.BuildCasMailboxPath(tenantId, mbx.GetId()));
        if (casMbx != null)
        {
            foreach (var prop in exchangeSchema.MappedCasProps)
                mbx.Set(prop.Name, casMbx.Get(prop.Name), false);
        }
    }

    public async override Task PreModifyAsync(ModifyRequest request)
    {
        // Creates and other modify kinds pass through; only UpdateEntityRequest payloads are
        // split.
        if (request.EntityType != mailboxType || request.Path.IsOfficePath() == false || request is UpdateEntityRequest == false)
            return;

        var tenantId = request.Path.GetTenantId();
        var mbx = (request as UpdateEntityRequest).Item;
        var casMbx = new GraphObject();
        foreach (var prop in exchangeSchema.MappedCasProps)
        {
            if (mbx.IsValueSet(prop.Name))
            {
                var value = mbx.Get(prop.Name);
                // A null for one of the not-nullable props is not copied into the CAS payload, yet
                // it is still removed from the mailbox below.
                if (value != null || notNullableProps.Contains(prop.Name) == false)
                    casMbx.Set(prop.Name, value);

                mbx.Remove(prop.Name);
            }
        }

        if ((casMbx.IsEmpty() == false))
        {
            logger.Info($"Updating CAS props {string.Join("; ", casMbx.Properties.Select(p => p.Key))}");
            // The CAS path here uses the request path's last key, whereas PostGetAsync uses the
            // returned mailbox's id.
            await requestService.UpdateNoResponseAsync(
                PathHelper.BuildCasMailboxPath(tenantId, request.Path.LastKey), casMbx);
        }

        // The mailbox payload held only CAS properties, so the request is claimed with this
        // policy's Id.
        if (mbx.IsEmpty())
            request.SetHandlerId(Id);
    }

    private bool IsMergedMbxAttrRequested(ReadRequest request)
    {
        // Returns true for a top-level request with no selection or for a select-all request.
        // Otherwise it returns true only if some mapped CAS property is selected, so a selection
        // naming no mapped CAS property skips the extra CAS fetch.
        if ((request.Attributes.IsNothingSelected && request.ParentRequest == null) == false
            && request.Attributes.IsAllSelected == false)
        {
            return exchangeSchema.MappedCasProps.Any(p => request.Attributes.IsSelected(p.Name));
        }

        return true;
    }
}
