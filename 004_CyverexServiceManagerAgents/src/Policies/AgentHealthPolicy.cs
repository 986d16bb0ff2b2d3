/*
 * Admin policy that serves computed health properties for agents and answers the
 * getUnresponsiveAgents function. Before a search or get on agents it adds the stored attributes
 * the computed ones depend on, after a get it writes the computed values into the returned item,
 * and before getUnresponsiveAgents executes it runs its own filtered search and sets the result.
 * Requests on other entity types pass through untouched, decided by comparing the request's entity
 * type with the agent type resolved from the schema at construction.
 */
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Agents.Policies;

public class AgentHealthPolicy : Policy.Contracts.Policy
{
    public AgentHealthPolicy(ILog logger, ISchema schema, IRequestService requestService)
        : base(logger, PolicyType.Admin, BuiltinPolicyId.AgentHealth)
    {
        agentType = schema.GetEntityType("cyverex.graph.agent");
        managedHostType = schema.GetEntityType("cyverex.graph.managedHost");
        this.requestService = requestService;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        if (IsAgentRequest(request))
            AddPropertyDependencies(request);
        return Task.CompletedTask;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        if (IsAgentRequest(request))
            AddPropertyDependencies(request);
        return Task.CompletedTask;
    }

    /// <summary>
    /// lastRespondPeriod depends on heartBeatDateTime, and compoundStatus pulls in four attributes,
    /// so a request selecting only compoundStatus still reads the inputs added here.
    /// </summary>
    private void AddPropertyDependencies(ReadRequest request)
    {

        if (request.Attributes.IsSelected("lastRespondPeriod"))
            request.Attributes.AddSelected("heartBeatDateTime");
        if (request.Attributes.IsSelected("compoundStatus"))
        {
            request.Attributes.AddSelected("heartBeatDateTime");
            request.Attributes.AddSelected("lastRespondPeriod");
            request.Attributes.AddSelected("unrespondingTimeout");
            request.Attributes.AddSelected("registrationStatus");
        }
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        if (IsAgentRequest(request))
            ExtendWithComputedProperties(request.GetResponse().Item, request.Attributes);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null attribute set computes all three properties; otherwise each one is set only when it
    /// is selected or part of the default selection.
    /// </summary>
    public static void ExtendWithComputedProperties(GraphObject agentEntity, IQueryAttributes requestedAttributes = null)
    {
        if (requestedAttributes == null || requestedAttributes.IsSelectedOrDefault("lastRespondPeriod"))
            agentEntity.Set("lastRespondPeriod", agentEntity.GetAgentRespondPeriod());

        if (requestedAttributes == null || requestedAttributes.IsSelectedOrDefault("unrespondingTimeout"))
            agentEntity.Set("unrespondingTimeout", agentEntity.GetAgentUnrespondingTimeout());

        if (requestedAttributes == null || requestedAttributes.IsSelectedOrDefault("compoundStatus"))
            agentEntity.Set("compoundStatus", agentEntity.GetAgentCompoundStatus());
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (IsAgentRequest(request) && request.Action == "getUnresponsiveAgents")
        {
            // timeout is in minutes and defaults to 3; with timeout 5 at 12:00 UTC, maxHeartbeat
            // is 11:55, and only approved, enabled agents whose last heartbeat is earlier than
            // that match.
            int timeout = request.GetParameter<int>("timeout", 3);
            var maxHeartbeat = System.DateTime.UtcNow - System.TimeSpan.FromMinutes(timeout);
            var filter = $"{nameof(agent.registrationStatus)} eq '{agentRegistrationStatus.approved}' and {nameof(agent.disabled)} eq false and {nameof(agent.heartBeatDateTime)} lt {maxHeartbeat:O}";


            logger.Debug($"Getting unrepsonsive agents by filter: {filter}");
            QueryOption[] queryOptions = new[] { new FilterOption(filter) };
            var propNames = new[]
            {
                nameof(agent.id), nameof(agent.name), nameof(agent.host),
                nameof(agent.heartBeatDateTime), nameof(agent.status), nameof(agent.registrationStatus)
            };

            // Only the six listed properties are requested, and the search runs under the System
            // execution flow.
            var searchResponse = await requestService.SearchAllAsync<agent>(
                GraphPath.Agents, propNames, queryOptions, Provider.Contracts.Requests.ExecutionFlow.System);
            logger.Debug($"Unresponsive Agents Count: {searchResponse.Count}");
            // The search response becomes the action's result, and this policy's Id is recorded as
            // its handler.
            request.SetResult(searchResponse);
            request.SetHandlerId(Id);
        }
    }

    /// <summary>
    /// Reference comparison against the agent type resolved in the constructor.
    /// </summary>
    private bool IsAgentRequest(Request request) => request.EntityType == agentType;

    private readonly IEdmEntityType agentType;
    private readonly IEdmEntityType managedHostType;
    private readonly IRequestService requestService;
}
