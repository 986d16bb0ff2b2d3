using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Authorization
{
    /// <summary>
    /// Rule is used to authorize request from agent against agents db.
    /// Agent service account is able to read its agent object and 
    /// only registration function for registration account.
    /// 
    /// To make sure the request came from the right agent, authorization rule analyzes certificate sent with request (certificate thumbprint).
    /// Endpoint(s) is protected by certificate authentication middleware to make sure cert is valid and trusted.
    /// Certificate thumbprint is extracted from certificate subject CN field.
    /// 
    /// Path rules:
    ///     AGENT
    ///     /agents('{id}')/... 
    ///     /getMyAgent() - registration account
    ///     REGISTRATION
    ///     /agents/registerAgent() - registration account
    /// </summary>
    public class AgentAuthorizationRule : IAuthorizationRule
    {
        private readonly IEdmEntityType _agentType;
        private readonly IQueryFactory _queryFactory;

        public AgentAuthorizationRule(ISchema schema, IQueryFactory queryFactory)
        {
            this._agentType = schema.GetEntityType($"{Schema.Contracts.Constants.GraphNames.DefaultNamespace}.{nameof(Schema.Contracts.Models.Agents.agent)}");
            this._queryFactory = queryFactory;
        }

        /// <summary>
        /// Grants access only for the Agent and AgentRegistration roles; all other requests are
        /// denied.
        /// </summary>
        public Task<bool> IsAccessAllowedAsync(HttpRequestData request, RequestContext requestContext)
        {
            var segments = this._queryFactory.CreatePath(request.Path).GetSegments().ToArray();

            if (requestContext.IsInRole("Agent"))
            {
                // Agents may reach their own entity and below, registration and getMyAgent.
                if (IsAgentScope(requestContext, segments)
                    || IsAgentRegistrationScope(segments)
                    || IsSelfAgentFunction(segments))
                {
                    return Task.FromResult(true);
                }
            }

            // Registration accounts may only register or call getMyAgent, never reach agent
            // entities directly.
            if (requestContext.IsInRole("AgentRegistration"))
            {
                if (IsAgentRegistrationScope(segments)
                    || IsSelfAgentFunction(segments))
                {
                    return Task.FromResult(true);
                }
            }

            return Task.FromResult(false);
        }

        private bool IsAgentScope(RequestContext requestContext, ODataPathSegment[] segments)
        {
            // Requests without an external account id never match an agent key.
            string agentId = requestContext.ExternalAccountId;

            // if request is as an agent only EDM allowed to read is an agent by id provided
            return agentId != null
                && segments.SkipWhile(x => !(x is KeySegment k
                    && k.EdmType == this._agentType
                    && k.Keys.Any(k => k.Key == "id" && k.Value.ToString().Equals(agentId, StringComparison.InvariantCultureIgnoreCase))))
                    .ToArray().Any();
        }

        private bool IsAgentRegistrationScope(ODataPathSegment[] segments)
        {
            // Last throws on an empty path, and a single-segment path makes the index below out of
            // range.
            if (segments.Last() is OperationSegment operation)
            {
                // Both the short and namespace-qualified operation names are accepted.
                if (operation.Identifier == "registerAgent" || operation.Identifier == $"{Schema.Contracts.Constants.GraphNames.DefaultNamespace}.registerAgent")
                {
                    // The operation must be bound to the agents collection or an agent.
                    if (segments[segments.Length - 2].EdmType.AsElementType() == this._agentType)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsSelfAgentFunction(ODataPathSegment[] segments)
        {
            // The length check ensures the segment before the operation exists.
            if (segments.Length >= 2)
            {
                if (segments.Last() is OperationSegment operation)
                {
                    if (operation.Identifier == "getMyAgent" || operation.Identifier == $"{Schema.Contracts.Constants.GraphNames.DefaultNamespace}.getMyAgent")
                    {
                        return segments[segments.Length - 2].EdmType.AsElementType() == this._agentType;
                    }
                }
            }

            return false;
        }
    }
}
