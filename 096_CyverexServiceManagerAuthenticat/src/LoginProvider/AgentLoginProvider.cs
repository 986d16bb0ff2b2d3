/*
 * Turns an agent's name and password into an Identity whose role claim decides what the agent may
 * do. With no password it issues a registration identity, but only for agents not yet registered.
 * With a password it checks the credentials through the agent service and grants the full "Agent"
 * role only for approved or deploying agents. Any failure is logged and reported as null rather
 * than thrown.
 */
using System.Security.Claims;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Authentication.LoginProvider;

internal sealed class AgentLoginProvider : BaseLoginProvider
{
    private readonly IAgentManagementService _agentService;
    private readonly log4net.ILog _logger;
    private readonly IRequestService _requestService;

    /// <summary>
    /// Display-name pattern for every agent identity: username "A1" becomes "Agent A1".
    /// </summary>
    private const string AgentNameTemplate = "Agent {0}";

    public AgentLoginProvider(log4net.ILog logger, IRequestService requestService,
        IAgentManagementService agentService) : base(logger, IdentitySource.Agent)
    {
        _logger = logger;
        _requestService = requestService;
        _agentService = agentService;
    }

    public override async Task<Identity> TryLoginAsync(string username, string password)
    {
        try
        {
            // IdentitySource comes from the base constructor, here always IdentitySource.Agent.
            var result = new Identity { IdentitySource = IdentitySource };

            // An empty or whitespace password marks a registration request, not a credential
            // check.
            if (string.IsNullOrWhiteSpace(password))
            {
                _logger.Info($"Agent {username} is obtaining token for registration");
                // A registered agent may not obtain another registration token. The
                // ForbiddenException below is caught by the outer handler, so the caller only sees
                // null.
                var agent = await _agentService.GetRegisteredAgentAsync(username);
                if (agent != null)
                    throw new ForbiddenException(Errors.AgentAuthentication_AgentAlreadyRegistered,
                        ExceptionSource.Internal);

                result.Username = string.Format(AgentNameTemplate, username);
                result.ExternalId = username;
                result.Claims.Add(new Claim("externalId", username));
                result.Claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                    "AgentRegistration"));
            }
            else
            {
                _logger.Info($"Verifying agent credentials for {username}");
                // Any exception raised while authenticating ends in the catch block and a null
                // result.
                var agent = await _agentService.AuthenticateAgentAsync(username, password);
                result.Username = string.Format(AgentNameTemplate, username);
                // ExternalId takes the agent's id from the service, while the externalId claim
                // below still carries the login username.
                result.ExternalId = agent.id;
                result.SystemId = agent.managedSystemId;

                result.Claims.Add(new Claim("externalId", username));
                // Only approved or deploymentInProgress agents get the "Agent" role. Every other
                // status falls back to "AgentRegistration".
                result.Claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                    agent.registrationStatus == agentRegistrationStatus.approved ||
                    agent.registrationStatus == agentRegistrationStatus.deploymentInProgress
                        ? "Agent"
                        : "AgentRegistration"));
            }

            return result;
        }
        catch (Exception ex)
        {
            // Every failure, including the already-registered case, is logged as a warning and
            // swallowed.
            _logger.Warn($"Failed to check a agent password. Agent name:{username} Error: {ex.Message}");
        }

        return null;
    }
}
