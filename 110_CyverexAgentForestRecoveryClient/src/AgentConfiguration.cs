/*
 * Exposes the agent's settings from the bound AgentConfig options and decrypts the stored keys
 * whenever they are read. ReportError, UpdateAccessKey and UpdateConfig each change the single
 * shared config object and then write the whole object back through the configuration file under
 * the "Agent" section, so later reads see the new values. DNS servers are the configured addresses
 * plus the host's private DNS, looked up on first use and cached for the lifetime of the instance.
 */
using System.Net;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using log4net;
using Microsoft.Extensions.Options;
using System.Reflection;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Configuration;

namespace Cyverex.Agent.ForestRecovery.Client;

public class AgentConfiguration : IAgentConfiguration
{
    private readonly ILog log;
    private readonly AgentConfig config;
    private readonly IDataEncryption encryption;
    private readonly IConfigurationFile configFile;
    private readonly IHostService hostService;
    private readonly ISystemEnvironment systemEnvironment;
    /// <summary>
    /// Cached result of GetDnsServersAsync; it stays null until the first lookup completes.
    /// </summary>
    private IPAddress[] dnsServers;

    public AgentConfiguration(
        ILog log,
        IOptions<AgentConfig> config,
        IDataEncryption encryption,
        IConfigurationFile configFile,
        ISystemEnvironment systemEnvironment,
        IHostService hostService
    )
    {
        this.log = log;
        this.config = config.Value;
        this.configFile = configFile;
        this.encryption = encryption;
        this.hostService = hostService;
        this.systemEnvironment = systemEnvironment;
        // The host name is read once at construction, so a later change on the machine is not seen
        // by this instance.
        HostName = systemEnvironment.HostName;
    }

    public string Endpoint => config.ServiceEndpoint;
    
    public bool Relayed => config.Relayed;

    public string[] SecondaryEndpoints => config.SecondaryEndpoints;

    public Dictionary<string, string> AdditionalHeaders => config.AdditionalHeaders;

    public string[] TrustedCertificates => config.TrustedCertificates;

    public string Id => config.Id;

    public string HostName { get; }
    
    /// <summary>
    /// Falls back to Id when no account is configured, so a new agent authenticates under its own
    /// Id.
    /// </summary>
    public string Account => config.Account ?? config.Id;

    /// <summary>
    /// Each read goes through Unprotect, and a null or empty value passes through unchanged.
    /// </summary>
    public string RegistrationAccessKey => Unprotect(config.RegistrationAccessKey);

    public string AccessKey => Unprotect(config.AccessKey);

    public string AgentVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString();

    /// <summary>
    /// Returns the decrypted value, or the input unchanged when decryption throws, so a value that
    /// was never protected is still returned as stored.
    /// </summary>
    private string Unprotect(string data)
    {
        try
        {
            return !string.IsNullOrEmpty(data) ? encryption.Unprotect(data) : data;
        }
        catch
        {
            return data;
        }
    }

    public void ReportError(Exception ex)
    {
        config.RegistrationError = ex.Message;
        configFile.Set("Agent", config);
    }

    public void UpdateAccessKey(string key)
    {
        // The registration key and error are cleared together with the new key, so Authenticator
        // stops re-registering on its next token request.
        config.AccessKey = encryption.Protect(key);
        config.RegistrationAccessKey = null;
        config.RegistrationError = null;
        configFile.Set("Agent", config);
    }

    public void UpdateConfig()
    {
        // An Id is assigned only when none is set. The system Id is tried first, and a new GUID is
        // used if that lookup throws or returns empty. The result is then persisted so later runs
        // keep the same Id.
        if (string.IsNullOrEmpty(config.Id))
        {
            try
            {
                config.Id = systemEnvironment.SystemId;
            }
            catch (Exception ex)
            {
                log.Warn("Failed to get system Id", ex);
            }

            if (string.IsNullOrEmpty(config.Id))
            {
                config.Id = Guid.NewGuid().ToString();
            }

            configFile.Set("Agent", config);
        }
    }

    public async Task<IPAddress[]> GetDnsServersAsync()
    {
        // An empty array is non-null, so it is cached like any other result and the lookup is not
        // repeated.
        dnsServers ??= await GetDnsServersCoreAsync();
        return dnsServers;
    }

    private async Task<IPAddress[]> GetDnsServersCoreAsync()
    {
        // The HashSet drops duplicates, so a private DNS address already listed in the config is
        // not added twice. Entries that do not parse as IP addresses are filtered out below.
        var fromConfig = new HashSet<string>(config.DnsServers ?? Array.Empty<string>());
        var info = await hostService.GetVmInfoAsync();
        if (info?.privateDns != null)
        {
            fromConfig.Add(info.privateDns);
        }

        return fromConfig.Select(l => IPAddress.TryParse(l, out var address) ? address : null)
            .Where(l => l != null).ToArray();
    }
}
