using Flurl;
using Flurl.Http;

namespace Cyverex.Agent.ForestRecovery.Client.Contracts;

/// <summary>
/// Service endpoint discovery mechanism for the relayed
/// endpoints. This is to allow dual endpoints.
/// One is accessible to agents, another is intended for
/// the proxied use.
/// </summary>
public interface IServiceEndpoints
{
    /// <summary>
    /// Whether service is relayed via the proxy. If so,
    /// we can't rely on service information provider and should
    /// fallback to manual configuration.
    /// </summary>
    public bool IsRelayed { get; }

    /// <summary>
    /// Null when no primary host name is known.
    /// </summary>
    public string? PrimaryServiceHostName { get; }

    /// <summary>
    /// Builds a request against the current endpoint from a relative URL, which is why it is async.
    /// </summary>
    Task<IFlurlRequest> CreateRequestAsync(Url relative);

    Task<string> GetEndpointAsync();

    Task<IEnumerable<string>> ResolveUrisAsync(IEnumerable<string> source);

    Task<IEnumerable<string>> ResolveHostsAsync(IEnumerable<string> source);

    /// <summary>
    /// Drops cached endpoint state so the next call discovers it again.
    /// </summary>
    Task ResetAsync();
}
