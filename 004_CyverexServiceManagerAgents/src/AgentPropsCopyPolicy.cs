/*
 * Keeps a managed host's copy of agent properties in step with its agent. After an agent is
 * created or updated, whichever mapped agent values the request sets are patched onto that agent's
 * host. Before an agent is deleted, its host is read and stored as policy data, and after the
 * delete the mapped host fields are cleared. For managed-host reads, the agent is expanded when
 * agentStatus is wanted. After a get, the stored status is compared with one derived from the
 * agent, saved if they differ and corrected in the response.
 */
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Agents;
internal sealed class AgentPropsCopyPolicy : Policy.Contracts.Policy
{
    private readonly IRequestService _requestService;

    private readonly IEdmEntityType _agentType;
    private readonly IEdmEntityType _managedHostType;

    /// <summary>
    /// Keys are host property names and values are agent property names. Both the copy loop and the
    /// clearing loop walk this map, so a new pair is picked up by both.
    /// </summary>
    private readonly Dictionary<string, string> _propagatedAgentProperties = new Dictionary<string, string>()
    {
        { nameof(managedHost.agentVersion), nameof(agent.version) },
        { nameof(managedHost.agentStatus), nameof(agent.compoundStatus) },
        { nameof(managedHost.registrationStatus), nameof(agent.registrationStatus) },
        { nameof(managedHost.heartBeatDateTime), nameof(agent.heartBeatDateTime) },
    };

    public AgentPropsCopyPolicy(ILog logger, ISchema schema, IRequestService requestService) : base(logger, PolicyType.Read, BuiltinPolicyId.AgentPropsCopy)
    {
        // IsAgentRequest and IsManagedHostRequest use these types with IsEqualOrDerivedFrom, so
        // requests on derived entity types also match.
        _agentType = schema.GetEntityType("cyverex.graph.agent");
        _managedHostType = schema.GetEntityType("cyverex.graph.managedHost");

        _requestService = requestService;
    }

    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (!IsAgentRequest(request))
        {
            return;
        }

        await CopyAgentPropsAsync(request.CreatedEntity.GetId()!, request.Item);
    }

    public override async Task PreDeleteAsync(DeleteRequest request)
    {

        if (!IsAgentRequest(request))
        {
            return;
        }

        try
        {
            GraphObject policyData = new GraphObject();

            // The host is read here, before the delete runs, and handed to PostDeleteAsync as
            // policy data under this policy's Id.
            var agent = await _requestService.TryGetAsync<managedHost>(GraphPath.Build(request.Path.ToString(true), "host"),
                    attributes: null,
                    options: null,
                    flow: ExecutionFlow.Authorized);

            policyData.Set("host", agent);

            request.SetPolicyData(Id, policyData);
        }
        catch (Exception exc)
        {
            // A failure is only logged, so the delete goes on, but no host is stored for
            // PostDeleteAsync to clear.
            logger.Warn("Failed to handle agent pre-delete action", exc);
        }
    }


    public override Task PreGetAsync(GetObjectRequest request)
    {
        PrepareRequest(request);
        return Task.CompletedTask;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        PrepareRequest(request);
        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (IsManagedHostRequest(request))
        {
            var host = request.GetResponse().Item;
            var agentStatus = host.Get<agentCompoundStatus>(nameof(managedHost.agentStatus));

            var agentData = host.Get(nameof(managedHost.agent)) as GraphObject;
            // With no expanded agent the derived status is none, so a host whose stored status is
            // anything else is reset to none.
            var derivedStatus = agentData != null ? agentData.GetAgentCompoundStatus() : agentCompoundStatus.none;
            if (agentStatus != derivedStatus)
            {
                try
                {
                    var hostId = host.GetId();
                    // Falls back to the request's own path when the returned host has no id.
                    string updatePath = string.IsNullOrEmpty(hostId) ? request.Path.ToString(true) : GraphPath.Build(GraphPath.ManagedHosts, hostId);
                    var statusPatch = new GraphObject();
                    statusPatch.Set(nameof(managedHost.agentStatus), derivedStatus);
                    await _requestService.UpdateNoResponseAsync(updatePath, statusPatch, true, ExecutionFlow.Authorized);
                }
                catch (Exception exc) 
                {
                    logger.Warn($"Failed to propagate agent status. Host: {host}",exc);
                }
                // The response is corrected even if saving the new status failed.
                host.Set(nameof(managedHost.agentStatus), derivedStatus);
            }
            
        }
    }

    private void PrepareRequest(ReadRequest request)
    {
        // Expanding the agent is what lets PostGetAsync derive the status. Without it, agentData
        // is null and the derived status is always none.
        if (IsManagedHostRequest(request) && request.Attributes.IsSelectedOrDefault("agentStatus"))
        {
            request.Attributes.AddExpanded(nameof(managedHost.agent));
        }
    }

    public override async Task PostDeleteAsync(DeleteRequest request)
    {
        if (!IsAgentRequest(request))
        {
            return;
        }

        var policyData = request.GetPolicyData(Id) as GraphObject;
        if (policyData != null)
        {
            var host = policyData.Get<managedHost?>("host");
            if (host != null)
            {
                var patch = new GraphObject();

                foreach (var p in _propagatedAgentProperties)
                {
                    // Each mapped host property is set to null, so the host no longer shows
                    // version, status, registration or heartbeat of the deleted agent.
                    patch.Set(p.Key, null, true);
                }

                await _requestService.UpdateNoResponseAsync(host.objectPath!, patch,
                    true, ExecutionFlow.Authorized);
            }
        }
    }

    public override async Task PostModifyAsync(ModifyRequest request)
    {
        if (!IsAgentRequest(request))
        {
            return;
        }

        // Only UpdateEntityRequest carries EntityId, so other modify requests copy nothing.
        if (request is not UpdateEntityRequest eRequest)
        {
            return;
        }

        await CopyAgentPropsAsync(eRequest.EntityId, eRequest.Item);
    }

    private async Task CopyAgentPropsAsync(string agentId, GraphObject item)
    {
        var patch = new GraphObject();
        foreach (var p in _propagatedAgentProperties)
        {
            // Only values the item actually sets are copied. For example, an update setting just
            // version yields a patch holding only agentVersion.
            if (item.IsValueSet(p.Value))
            {
                patch.Set(p.Key, item.Get(p.Value));
            }
        }

        // An empty patch skips the host lookup and the update entirely.
        if (!patch.IsEmpty())
        {

            // Only the host id is fetched. If the agent has no host, the result is null and
            // nothing is updated.
            var host = await _requestService.TryGetAsync<agent>(GraphPath.Build(GraphPath.Agents, agentId, "host"),

                attributes: new[] { nameof(entity.id) },
                options: null,
                flow: ExecutionFlow.DataSourceOnly);

            if (host != null)
            {
                await _requestService.UpdateNoResponseAsync(GraphPath.Build(GraphPath.ManagedHosts, host.id!), patch, true, ExecutionFlow.Authorized);
            }
        }
    }

    private bool IsAgentRequest(Request request)
    {
        return request.EntityType.IsEqualOrDerivedFrom(_agentType);
    }

    private bool IsManagedHostRequest(Request request)
    {
        return request.EntityType.IsEqualOrDerivedFrom(_managedHostType);
    }

}
