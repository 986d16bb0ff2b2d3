namespace Cyverex.Agent.ForestRecovery.Client.Contracts;

/// <summary>
/// Authenticator component used by agent and alike
/// to make sure that connection to the service is authenticated.
/// </summary>
public interface IAuthenticator
{
    /// <summary>
    /// Get token.
    /// </summary>
    /// <returns></returns>
    Task<string> GetTokenAsync();

    /// <summary>
    /// Reset token.
    /// </summary>
    /// <returns></returns>
    Task ResetAsync();
}
