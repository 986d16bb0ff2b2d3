using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Agent instance configuration settings.
/// </summary>
public class AgentConfig
{
    /// <summary>
    /// The parameterless constructor leaves OperatingMode at its initializer value of Local.
    /// </summary>
    public AgentConfig()
    {
    }

    /// <summary>
    /// Copies from source through CopyFrom; a null source throws NullReferenceException there.
    /// </summary>
    public AgentConfig(AgentConfig source)
    {
        CopyFrom(source);
    }

    /// <summary>
    /// Agent unique identifier.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Account identifier.
    /// </summary>
    public string Account { get; set; }

    /// <summary>
    /// Account access key.
    /// </summary>
    public string AccessKey { get; set; }

    /// <summary>
    /// Registration access key.
    /// </summary>
    public string RegistrationAccessKey { get; set; }

    /// <summary>
    /// Operating mode.
    /// </summary>
    public AgentOperatingMode OperatingMode { get; set; } = AgentOperatingMode.Local;

    /// <summary>
    /// Registration error if failed.
    /// </summary>
    public string RegistrationError { get; set; }

    /// <summary>
    /// Primary service endpoint.
    /// </summary>
    public string ServiceEndpoint { get; set; }

    /// <summary>
    /// Whether the agent is relayed.
    /// </summary>
    public bool Relayed { get; set; }

    /// <summary>
    /// Additional request headers.
    /// </summary>
    public Dictionary<string, string> AdditionalHeaders { get; set; }

    /// <summary>
    /// Trusted certificates.
    /// </summary>
    public string[] TrustedCertificates { get; set; }

    /// <summary>
    /// Secondary service endpoints.
    /// </summary>
    public string[] SecondaryEndpoints { get; set; }

    /// <summary>
    /// DNS servers if any.
    /// </summary>
    public string[] DnsServers { get; set; }

    /// <summary>
    /// Copy values.
    /// </summary>
    public void CopyFrom(AgentConfig source)
    {
        // Shallow copy: SecondaryEndpoints, AdditionalHeaders, TrustedCertificates and DnsServers
        // are shared by reference, so changing an element in one instance shows up in the other.
        // Any new property must also be added here or copies will silently drop it.
        Id = source.Id;
        Account = source.Account;
        AccessKey = source.AccessKey;
        RegistrationAccessKey = source.RegistrationAccessKey;
        ServiceEndpoint = source.ServiceEndpoint;
        SecondaryEndpoints = source.SecondaryEndpoints;
        Relayed = source.Relayed;
        AdditionalHeaders = source.AdditionalHeaders;
        TrustedCertificates = source.TrustedCertificates;
        DnsServers = source.DnsServers;
        OperatingMode = source.OperatingMode;
        RegistrationError = source.RegistrationError;
    }
}
