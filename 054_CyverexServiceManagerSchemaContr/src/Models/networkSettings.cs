namespace Cyverex.ServiceManager.Schema.Contracts.Models;

using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Network settings for cloud appliance.
/// </summary>
public class networkSettings : componentSettings
{
    /// <summary>
    /// Initializes a new instance of the <see cref="networkSettings"/> class.
    /// </summary>
    public networkSettings()
    {
        // The type tag is set in the constructor so every new instance carries it before any
        // property is assigned.
        this.SetObjectType("cyverex.graph.networkSettings");
    }

    /// <summary>
    /// Gets or sets the domain name that should be assigned to Cyverex dashboard.
    /// </summary>
    public string publicHostName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the admin URL.
    /// </summary>
    public string adminPortalUrl
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the HTTP proxy settings.
    /// </summary>
    public proxySettings httpProxySettings
    {
        get => GetMember<proxySettings>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the HTTP client request timeout.
    /// </summary>
    public int httpClientTimeout
    {
        // Plain int with no range attribute; the unit is not stated here, so check the consumer
        // before changing defaults.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the certificate assigned to the appliance.
    /// </summary>
    public certificate assignedCertficate
    {
        // Expected to be one of the certificates listed below, though nothing here enforces that.
        get => GetMember<certificate>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the collection of private certificates that are available for assignment.
    /// </summary>
    public certificate[] certificates
    {
        get => GetMember<certificate[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the HTTP maximum retries.
    /// </summary>
    public int httpClientMaxRetries
    {
        // Zero is a valid value and would mean no retries if the consumer counts retries beyond
        // the first attempt.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the HTTP retry network timeout.
    /// </summary>
    public int httpClientRetryNetworkTimeout
    {
        get => GetMember<int>();
        set => SetMember(value);
    }
}
