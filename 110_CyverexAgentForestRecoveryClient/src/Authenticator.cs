/*
 * Obtains bearer tokens for the agent by posting a password grant to the service's token endpoint,
 * and registers the agent first when its credentials are not usable. Registration gets a token
 * with the registration key, posts newly generated credentials together with host details, and
 * then stores the generated password as the agent's access key through the configuration. A
 * single-slot semaphore serializes GetTokenAsync and ResetAsync, so only one caller at a time
 * reads or replaces the cached token and its retrieval time.
 */
using log4net;
using Cyverex.Agent.ForestRecovery.Client.Models.Guardian;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Flurl.Http;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Client.Models;

namespace Cyverex.Agent.ForestRecovery.Client;

public class Authenticator : IAuthenticator
{
    private const string clientId = "YOUR_CLIENT_ID";
    private const string scope = "adminapi";
    private readonly ILog log;
    private readonly IAgentConfiguration agentConfiguration;
    private readonly IServiceEndpoints serviceEndpoints;
    private readonly IHostService hostService;
    /// <summary>
    /// Guards token, tokenRetrieved and the registration path.
    /// </summary>
    private readonly SemaphoreSlim locker = new (1, 1);
    private AuthenticationToken token;
    /// <summary>
    /// MinValue means no token has been retrieved; this time is passed to IsExpired together with
    /// the token.
    /// </summary>
    private DateTime tokenRetrieved = DateTime.MinValue;

    public Authenticator(
        ILog log,
        IAgentConfiguration agentConfiguration,
        IHostService hostService,
        IServiceEndpoints serviceEndpoints
    )
    {
        this.log = log;
        this.agentConfiguration = agentConfiguration;
        this.serviceEndpoints = serviceEndpoints;
        this.hostService = hostService;
    }

    public async Task<string> GetTokenAsync()
    {
        await locker.WaitAsync();
        try
        {
            var username = agentConfiguration.Account;
            var password = agentConfiguration.AccessKey;
            // Registration runs when the account or the access key is missing, or when a
            // registration key is still present. UpdateAccessKey clears that key once registration
            // succeeds.
            if (
                string.IsNullOrEmpty(username)
                || string.IsNullOrEmpty(password)
                || !string.IsNullOrEmpty(agentConfiguration.RegistrationAccessKey)
            )
            {
                await RegisterAgentAsync();
                // The access key is read again because registration replaced it. The username does
                // not need reloading, since Account is still the configured account or the Id.
                password = agentConfiguration.AccessKey;
            }


            // A cached token is reused until IsExpired, checked against the time it was retrieved,
            // reports that it has expired.
            if (token == null || token.IsExpired(tokenRetrieved))
            {
                token = await RequestTokenAsync(username, password);
                tokenRetrieved = DateTime.UtcNow;
                log.Info(
                    $"Service accessed. Lifetime: {token.GetLifeTime()} Roles: {string.Join(", ", token.GetRoles())}"
                );
            }

            return token.AccessToken;
        }
        catch (Exception ex)
        {
            log.Warn($"Failed to access service. Error: {ex.Message}");
            // The exception is rethrown so callers see the failure, and the finally block still
            // releases the semaphore.
            throw;
        }
        finally
        {
            locker.Release();
        }
    }

    /// <summary>
    /// Only the cached token is cleared, so the next GetTokenAsync requests a new one with the
    /// stored credentials.
    /// </summary>
    public async Task ResetAsync()
    {
        await locker.WaitAsync();
        try
        {
            if (token != null)
            {
                log.Info($"Resetting token. Current roles: {string.Join(", ", token.GetRoles())}");
                tokenRetrieved = DateTime.MinValue;
                token = null;
            }
        }
        catch (Exception ex)
        {
            log.Info($"Token reset failed: {ex.Message}");
        }
        finally
        {
            locker.Release();
        }
    }

    private async Task<string> RegisterAgentAsync()
    {
        try
        {
            log.Info("Registering agent");
            var token = await RequestTokenAsync(
                agentConfiguration.Account,
                agentConfiguration.RegistrationAccessKey
            );
            await RegisterAsync(token.AccessToken);
            log.Info("Agent registered.");
            return agentConfiguration.AccessKey;
        }
        catch (Exception ex)
        {
            // The error message is persisted before the rethrow. The registration key stays set,
            // so the next GetTokenAsync tries registration again.
            agentConfiguration.ReportError(ex);
            log.Error("Failed to register agent.", ex);
            await log.LogErrorResponseContentAsync(ex);
            throw;
        }
    }

    private async Task RegisterAsync(string token)
    {
        var info = await GetRegistrationInfoAsync();
        await (await serviceEndpoints.CreateRequestAsync("v0/configuration/agents/registerAgent")).WithOAuthBearerToken(token)
            .PostJsonAsync(info);
        // This runs only after the POST succeeds, so a failed registration leaves the stored keys
        // unchanged.
        agentConfiguration.UpdateAccessKey(info.password);
    }

    private async Task<AgentRegistration> GetRegistrationInfoAsync()
    {
        // The generated password is the Id, followed by a new GUID, followed by the current UTC
        // time formatted as a string.
        var password = $"{agentConfiguration.Id}{Guid.NewGuid()}{DateTime.UtcNow}";
        var result = new AgentRegistration
        {
            id = agentConfiguration.Id,
            password = password,
            agentName = "Daltator Guardian DR Agent (" + agentConfiguration.HostName + ")",
            hostName = agentConfiguration.HostName,
            version = agentConfiguration.AgentVersion,
        };

        // Host details are optional. If the lookup fails, the failure is logged and registration
        // goes ahead with only the id, name, host name and version.
        try
        {
            var info = await hostService.GetInfoAsync();
            result.domain = info.domainName;
            result.forest = info.forestName;
            result.vmInfo = info.vmInfo;
            result.osVersion = info.osVersion;
            result.ipAddresses = info.ipConfig?.ipAddresses;
        }
        catch (Exception ex)
        {
            log.Warn("Failed to get host info", ex);
        }

        return result;
    }

    private async Task<AuthenticationToken> RequestTokenAsync(string account, string password)
    {
        try
        {
            // Posts a form-encoded password grant with the fixed scope and client id, and
            // deserializes the JSON reply into AuthenticationToken. On failure the exception is
            // passed to LogErrorResponseContentAsync and then rethrown.
            return await (await serviceEndpoints.CreateRequestAsync("connect/token")).PostUrlEncodedAsync(new
                {
                    username = account,
                    password = password,
                    grant_type = "password",
                    scope = scope,
                    client_id = clientId,
                    client_secret = "YOUR_CLIENT_SECRET",
                })
                .ReceiveJson<AuthenticationToken>();
        }
        catch (Exception ex)
        {
            log.Warn($"Failed to get token. Error: {ex.Message}");
            await log.LogErrorResponseContentAsync(ex);
            throw;
        }
    }
}
