using System.Net;

namespace Cyverex.Agent.ForestRecovery.Client.Contracts;

/// <summary>
/// Lower-case property names presumably match a serialized wire format, so renaming them may break
/// binding.
/// </summary>
public class KeyValueItem
{
    /// <summary>
    /// Both members may be null; readers must handle a missing name or value.
    /// </summary>
    public string? name { get; set; }
    public string? value { get; set; }
}

/// <summary>
/// Agent configuration provides all settings required for 
/// agent to function properly including service endpoint, 
/// credentials to connect to the service
/// for polling and uploading results.
/// In this context, <see cref="AccessKey"/> is a primary key
/// located in the agent configuration file. It is 
/// used to create server scoped tokens. 
/// </summary>
public interface IAgentConfiguration
{
    /// <summary>
    /// Gets agent identifier.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets host name reported by the agent.
    /// </summary>
    public string HostName { get; }

    /// <summary>
    /// Gets main endpoint to talk to the server.
    /// </summary>
    public string Endpoint { get; }

    /// <summary>
    /// Gets whether we are relayed via proxy.
    /// </summary>
    public bool Relayed { get; }

    /// <summary>
    /// Gets a list of secondary endpoints in case we
    /// cannot connect to the primary.
    /// </summary>
    public string[] SecondaryEndpoints { get; }

    /// <summary>
    /// Gets additional http request headers.
    /// </summary>
    public Dictionary<string, string> AdditionalHeaders { get; }

    /// <summary>
    /// Gets trusted certificate to make custom certificate validation.
    /// </summary>
    public string[] TrustedCertificates { get; }

    /// <summary>
    /// Gets account service is hosted under.
    /// </summary>
    public string Account { get; }

    /// <summary>
    /// Get access key to sign request with.
    /// </summary>
    public string? AccessKey { get; }

    /// <summary>
    /// Get registration access key used with registration tokens.
    /// </summary>
    public string? RegistrationAccessKey { get; }

    /// <summary>
    /// Gets an agent version.
    /// </summary>
    public string AgentVersion { get; }

    /// <summary>
    /// Gets DNS servers from the client
    /// </summary>
    /// <returns></returns>
    public Task<IPAddress[]> GetDnsServersAsync();

    /// <summary>
    /// Reports error to the Events service.
    /// </summary>
    /// <param name="ex"></param>
    public void ReportError(Exception ex);

    /// <summary>
    /// Update configuration - will allow agent to pull the latest configuration
    /// when the command is completed.
    /// </summary>
    public void UpdateConfig();

    /// <summary>
    /// Update primary access key.
    /// </summary>
    /// <param name="key"></param>
    public void UpdateAccessKey(string key);
}
