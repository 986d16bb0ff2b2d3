/*
 * Opens and re-opens LDAP (port 389) and Global Catalog (port 3268) connections to Active
 * Directory partitions, and reads controller and FSMO role data through those connections.
 * Credentials and a partition's DNS name and DN come from the credential service, while preferred
 * servers come from the request service, with a fallback DC from ADSettings. Domain connects try
 * servers in a fixed order and wrap the results in ManagedConnection objects. Controller lookups
 * make two searches under CN=Sites: one for server objects and one for nTDSDSA objects. Their
 * results are merged and then flagged against the domain's operational and preferred servers.
 */
using System.DirectoryServices.Protocols;
using System.Text;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.LdapFilter;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Statistics.Contracts.Services;

using JetBrains.Annotations;

using log4net;

using Microsoft.Extensions.Options;
using SearchRequest = System.DirectoryServices.Protocols.SearchRequest;
using SearchResponse = System.DirectoryServices.Protocols.SearchResponse;

namespace Cyverex.ServiceManager.ActiveDirectory;

/// <summary>
/// Keeps no connection state of its own: each public call fetches credentials and preferred servers
/// again through the injected services and opens new AdConnection objects.
/// </summary>
internal sealed class ConnectionService : IConnectionService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly ICredentialService credentialService;
    private readonly IPerfCounterService perfCounterService;
    /// <summary>
    /// Supplies the fallback preferred DC and the connect timeout passed to every AdConnection.
    /// </summary>
    private readonly IOptions<ADSettings> settings;

    public ConnectionService(
        ILog logger,
        IRequestService requestService,
        ICredentialService credentialService,
        IPerfCounterService perfCounterService,        
        IOptions<ADSettings> settings)
    {
        EnsureThat.EnsureArg.IsNotNull(logger);
        EnsureThat.EnsureArg.IsNotNull(requestService);
        EnsureThat.EnsureArg.IsNotNull(credentialService);

        this.logger = logger;
        this.requestService = requestService;
        this.credentialService = credentialService;
        this.settings = settings;
        this.perfCounterService = perfCounterService;
    }

    /// <summary>
    /// Binds to a writable DC on the LDAP port. A null controller lets the locator pick one from
    /// the partition's DNS name. Any failure, including an unknown domain id, surfaces as
    /// UnableConnectDCException with the original as inner exception.
    /// </summary>
    public async Task<IConnection> ConnectControllerAsync(string domainId, string controller)
    {
        try
        {
            return await ConnectServerAsync(domainId, controller, LocatorFlags.WriteableRequired, 389);
        }
        catch (Exception ex)
        {
            throw new UnableConnectDCException(controller, ex);
        }
    }

    /// <summary>
    /// Same as ConnectControllerAsync but requires a Global Catalog and uses port 3268; failures
    /// become UnableConnectGCException.
    /// </summary>
    public async Task<IConnection> ConnectGlobalCatalogAsync(string domainId, string controller)
    {
        try
        {
            return await ConnectServerAsync(
                domainId,
                controller,
                LocatorFlags.GCRequired,
                3268);
        }
        catch (Exception ex)
        {
            throw new UnableConnectGCException(controller, ex);
        }
    }

    /// <summary>
    /// The server search matches the name against both the name and dnsHostName attributes. The
    /// connection flags are set before the first match is returned, or null when nothing matches.
    /// </summary>
    public async Task<AdController> GetControllerAsync(AdDomain domain, string name)
    {
        var found = await FindControllersAsync(domain.Connection, dcName: name);

        await UpdateConnectionParamsAsync(found, domain);

        return found.FirstOrDefault();
    }

    /// <summary>
    /// An id that does not parse as a GUID leaves the server filter unrestricted, so the first
    /// controller of the forest's server list is returned.
    /// </summary>
    public async Task<AdController> GetControllerByIdAsync(AdDomain domain, string id)
    {
        var dcs = await FindControllersAsync(domain.Connection, dcId: id);

        await UpdateConnectionParamsAsync(dcs, domain);

        return dcs.FirstOrDefault();
    }

    /// <summary>
    /// Restricts results to controllers whose msDS-hasMasterNCs contains the domain's DN, then
    /// marks which of them are operational or preferred.
    /// </summary>
    public async Task<IEnumerable<AdController>> GetControllersAsync(AdDomain domain)
    {
        var dcs = await FindControllersAsync(domain.Connection, domain.DistinguishedName);

        await UpdateConnectionParamsAsync(dcs, domain);

        return dcs;
    }

    /// <summary>
    /// No naming-context filter, so controllers of every domain in the forest come back. Their
    /// connected and preferred flags are left unset.
    /// </summary>
    public async Task<IEnumerable<AdController>> GetForestControllersAsync(AdDomain domain)
    {
        return await FindControllersAsync(domain.Connection);
    }

    /// <summary>
    /// Item2 is the partition's DNS name and Item3 its DN. A partition without a stored credential
    /// passes null user and password on to the bind.
    /// </summary>
    public async Task<AdDomainConnection> ConnectDomainAsync(string partitionId)
    {
        var credential = await GetCredentialAsync(partitionId);
        var dnsName = credential.Item2;
        var user = credential.Item1?.name;
        var password = credential.Item1?.password;
        var distinguishedName = credential.Item3;

        var connectParams = await GetDefaultParamsAsync(partitionId);

        return await CreateDomainConnectionAsync(dnsName, user, password, connectParams?.PreferredDC, connectParams?.PreferredGC, distinguishedName);
    }

    /// <summary>
    /// With no preferred servers the cascade in CreateDomainConnectionAsync starts from the DNS
    /// name. A null or empty DN is replaced by the RootDSE default naming context.
    /// </summary>
    public Task<AdDomainConnection> ConnectDomainAsync(string dnsName, string user, string password, string distinguishedName)
    {
        return CreateDomainConnectionAsync(dnsName, user, password, null, null, distinguishedName);
    }

    /// <summary>
    /// Reaches a partition that has no credential entry of its own by binding with the credentials
    /// stored for the hosting partition.
    /// </summary>
    public async Task<AdDomainConnection> ConnectExternalDomainAsync(string dnsName, string distinguishedName, string hostingPartitionId)
    {
        logger.Info($"Connecting to umanaged partition '{distinguishedName}' DNS: {dnsName} Hosting parition: {hostingPartitionId}");

        var credential = await GetCredentialAsync(hostingPartitionId);
        var user = credential.Item1?.name;
        var password = credential.Item1?.password;

        return await CreateDomainConnectionAsync(dnsName, user, password, null, null, distinguishedName);
    }

    public async Task<IConnection> ConnectAsync(string dnsName, string user, string password)
    {
        return await CreateConnectionAsync(dnsName, user, password, LocatorFlags.None, 389);
    }

    /// <summary>
    /// Swallows every failure and returns null, so callers must check the result rather than catch.
    /// </summary>
    public async Task<IConnection> TryConnectAsync(string dnsName, string user, string password)
    {
        try
        {
            return await ConnectAsync(dnsName, user, password);
        }
        catch (Exception ex)
        {
            logger.Info($"Cannot connect {dnsName} : {ex.Message}");

            return null;
        }
    }

    /// <summary>
    /// The request service may return nothing. preferredDC then falls back to the configured
    /// ADSettings value, while preferredGC has no fallback and stays null.
    /// </summary>
    public async Task<AdConnectParams> GetDefaultParamsAsync(string domainId)
    {
        var graph = GraphPath.Build(GraphPath.Domains, domainId);
        var properties = new[] { "preferredDC", "preferredGC" };
        var partitionInfo =
            await requestService.TryGetAsync(graph, properties, flow: ExecutionFlow.ModernPolicyOnly);

        var connectParams = new AdConnectParams();
        connectParams.PreferredDC = partitionInfo?.Get<string>("preferredDC") ?? settings?.Value.PreferredDC;
        connectParams.PreferredGC = partitionInfo?.Get<string>("preferredGC");

        return connectParams;
    }

    /// <summary>
    /// Port 3268 marks the connection as a GC connection. GC order: the preferred GC when it
    /// differs from the current host; then the partition DNS name when it is not the forest name;
    /// then the forest name with the GC locator flag. LDAP order: the preferred DC when it differs
    /// from the current host, then the partition DNS name. Only the last step of each branch throws
    /// on failure.
    /// </summary>
    public async Task<IConnection> ReconnectAsync(string domainId, IConnection connection)
    {
        if (connection == null)
        {
            return null;
        }

        logger.Info($"Reconnecting to '{connection?.HostName}' Doman ID: {domainId}");
        
        var cred = await GetCredentialAsync(domainId);
        var connectParams = await GetDefaultParamsAsync(domainId);

        if (connection.Port == 3268)
        {
            AdConnection newGcConnect = null;

            // Skipping a preferred GC equal to the current host avoids reconnecting straight back
            // to the server that just dropped.
            if (!string.IsNullOrEmpty(connectParams.PreferredGC) && !string.Equals(connectParams.PreferredGC, connection.HostName, StringComparison.OrdinalIgnoreCase))
            {
                newGcConnect = await TryCreateConnectionAsync(connectParams.PreferredGC, cred.Item1?.name, cred.Item1?.password, LocatorFlags.WriteableRequired, 3268);
            }

            if (newGcConnect != null)
            {
                return newGcConnect;
            }

            if (!cred.Item2.Is(connection.ForestName))
            {
                newGcConnect = await TryCreateConnectionAsync(cred.Item2, cred.Item1?.name, cred.Item1?.password, LocatorFlags.WriteableRequired, 3268);
            }

            if (newGcConnect == null)
            {
                // CreateConnectionAsync is used here rather than the Try variant, so a failure at
                // this last step propagates to the caller.
                newGcConnect = await CreateConnectionAsync(connection.ForestName, cred.Item1?.name, cred.Item1?.password, LocatorFlags.GCRequired | LocatorFlags.WriteableRequired, 3268);
            }

            return newGcConnect;
        }

        AdConnection newConnect = null;

        if (!string.IsNullOrEmpty(connectParams.PreferredDC) && !string.Equals(connectParams.PreferredDC, connection.HostName, StringComparison.OrdinalIgnoreCase))
        {
            newConnect = await TryCreateConnectionAsync(connectParams.PreferredDC, cred.Item1?.name, cred.Item1?.password, LocatorFlags.WriteableRequired, 389);
        }

        if (newConnect != null)
        {
            return newConnect;
        }
        
        return await CreateConnectionAsync(cred.Item2, cred.Item1?.name, cred.Item1?.password, LocatorFlags.WriteableRequired, 389);
    }

    /// <summary>
    /// Returns the partition's objectGuid, its last objectClass value and its SDDL SID. A DN not
    /// listed in the RootDSE namingContexts (compared case-insensitively) raises
    /// ObjectIsNotPartitionException. A base search returning no entry yields the default tuple of
    /// three nulls.
    /// </summary>
    public async Task<(string, string, string)> GetPartitionDetailsAsync(IConnection connection, string distinguishedName)
    {
        if (!connection.RootDse.NamingContexts.Contains(distinguishedName, StringComparer.InvariantCultureIgnoreCase))
        {
            throw new ObjectIsNotPartitionException();
        }

        var request = new SearchRequest(distinguishedName,
            "(objectClass=*)",
            SearchScope.Base,
            "objectGuid", "objectClass", "objectSid");

        var response = await connection.ExecuteAsync<SearchResponse>(request);

        if (response.Entries.Count == 0)
        {
            return default;
        }

        var attributes = response.Entries[0].Attributes;

        // Format "n" gives 32 hex digits without hyphens; this string becomes DomainId and the
        // ManagedConnection key.
        var domainId = attributes.GetGuidValue("objectGuid").ToString("n");
        var className = attributes.GetStringValues("objectClass");
        // Partitions such as configuration or schema carry no objectSid, so the SID stays null for
        // them.
        var sidBytes = attributes.Contains("objectSid")
            ? attributes.GetByteArrayValue("objectSid")
            : null;
        var sid = sidBytes != null ? sidBytes.ToSddlSid() : null;

        // Active Directory lists objectClass from the top class down to the most derived one, so
        // the last element names the partition's concrete class.
        return (domainId, className[^1], sid);
    }

    /// <summary>
    /// Reads fSMORoleOwner, the NTDS Settings DN of the role holder, from the role object with a
    /// base search. Returns null when the search finds no entry.
    /// </summary>
    private async Task<string> GetFsmoRoleOwnerAsync(IConnection connection, string distinguishedName)
    {
        var request = new SearchRequest(distinguishedName,
            "(objectClass=*)",
            SearchScope.Base,
            "fSMORoleOwner");

        var response = await connection.ExecuteAsync<SearchResponse>(request);

        if (response.Entries.Count == 0)
        {
            return null;
        }

        return response.Entries[0].Attributes.GetStringValue("fSMORoleOwner");
    }

    /// <summary>
    /// Maps each role to the object that holds its fSMORoleOwner attribute. A role value without a
    /// case leaves the DN null for the lookup.
    /// </summary>
    public async Task<string> GetFsmoRoleOwnerAsync(IConnection connection, ADOperationMasterRole role)
    {
        string distinguishedName = null;

        switch (role)
        {
            case ADOperationMasterRole.PDCEmulator:
                distinguishedName = connection.RootDse.DefaultNamingContext;
                break;
            case ADOperationMasterRole.RIDMaster:
                distinguishedName = $"CN=RID Manager$,CN=System,{connection.RootDse.DefaultNamingContext}";
                break;
            case ADOperationMasterRole.InfrastructureMaster:
                distinguishedName = $"CN=Infrastructure,{connection.RootDse.DefaultNamingContext}";
                break;
            case ADOperationMasterRole.SchemaMaster:
                distinguishedName = connection.RootDse.SchemaNamingContext;
                break;
            case ADOperationMasterRole.DomainNamingMaster:
                distinguishedName = $"CN=Partitions,{connection.RootDse.ConfigurationNamingContext}";
                break;
        }

        return await GetFsmoRoleOwnerAsync(connection, distinguishedName);
    }

    /// <summary>
    /// Issues one base search per enum value, one after another, and keys the owner DN by role.
    /// </summary>
    public async Task<Dictionary<ADOperationMasterRole, string>> GetFsmoRolesAsync(IConnection connection)
    {
        var result = new Dictionary<ADOperationMasterRole, string>();

        foreach (var role in Enum.GetValues<ADOperationMasterRole>())
        {
            result[role] = await GetFsmoRoleOwnerAsync(connection, role);
        }

        return result;
    }

    /// <summary>
    /// Compares each owner DN with the given NTDS Settings DN and ORs matching roles together. For
    /// example, a DC holding PDCEmulator and RIDMaster gets PDCEmulator | RIDMaster, and a DC
    /// holding none gets None.
    /// </summary>
    public async Task<ADOperationMasterRole> GetFsmoRolesOfDcAsync(IConnection connection, string dnNTDS)
    {
        var result = ADOperationMasterRole.None;
        var fsmoRoles = await GetFsmoRolesAsync(connection);

        foreach (var fsmoRole in fsmoRoles)
        {
            if (string.Equals(dnNTDS, fsmoRole.Value, StringComparison.OrdinalIgnoreCase))
            {
                result |= fsmoRole.Key;
            }
        }
        
        return result;
    }

    [ItemCanBeNull]
    private async Task<AdConnection> ConnectServerAsync(string domainId, string name, LocatorFlags flags, int port)
    {
        // An unknown domain id throws NotFoundException here, before any bind is attempted.
        var cred = await GetCredentialAsync(domainId);

        // A null name falls back to the partition DNS name, leaving the server choice to the
        // locator flags.
        return await CreateConnectionAsync(name ?? cred.Item2, cred.Item1?.name, cred.Item1?.password, flags, port);
    }

    /// <summary>
    /// Tuple order: credential, DNS name (dnsHost or else the partition name), DN (the stored one
    /// or else one derived from the partition name).
    /// </summary>
    private async Task<(passwordCredential, string, string)> GetCredentialAsync(string domainId)
    {
        var credential = await credentialService.GetDomainCredentialAsync(domainId);

        if (credential?.Partition == null)
        {
            throw new NotFoundException(string.Format(Errors.AD_DomainNotFound, domainId));
        }

        return (
            credential.Credential,
            credential.Partition.dnsHost ?? credential.Partition.name,
            credential.Partition.distinguishedName ?? AdUtils.GetDomainDnFromDnsName(credential.Partition.name));
    }

    /// <summary>
    /// Fetches the preferred servers once for the whole list and skips that fetch when the list is
    /// null or empty.
    /// </summary>
    private async Task UpdateConnectionParamsAsync(IEnumerable<AdController> dcs, AdDomain domain)
    {
        if (dcs?.Any() == true)
        {
            var connectParams = await GetDefaultParamsAsync(domain.Id);

            foreach (var dc in dcs)
            {
                UpdateConnectionParameters(dc, domain, connectParams);
            }
        }
    }

    /// <summary>
    /// Name comparisons ignore case. A null operational or preferred name leaves the matching flag
    /// false.
    /// </summary>
    private void UpdateConnectionParameters(AdController dc, AdDomain domain, AdConnectParams connectParams)
    {
        dc.LdapConnected = domain.OperationalDc != null && domain.OperationalDc.Equals(dc.Name, StringComparison.OrdinalIgnoreCase);
        dc.GcConnected = domain.OperationalGc != null && domain.OperationalGc.Equals(dc.Name, StringComparison.OrdinalIgnoreCase);
        dc.PreferredGc = connectParams.PreferredGC != null && dc.Name.Equals(connectParams.PreferredGC, StringComparison.OrdinalIgnoreCase);
        dc.PreferredLdap = connectParams.PreferredDC != null && dc.Name.Equals(connectParams.PreferredDC, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the LDAP connection first, since its RootDSE and host drive the GC search. GC
    /// candidates in order: the preferred GC; the bound DC if it advertises GC readiness; other GCs
    /// of the domain with same-site ones first; GCs elsewhere in the forest; the forest name via
    /// the locator. A missing GC is logged but not fatal. Every exception is logged with the
    /// elapsed time and translated.
    /// </summary>
    private async Task<AdDomainConnection> CreateDomainConnectionAsync(string dnsName, string user, string password, string preferredDC, string preferredGC, string distinguishedName)
    {
        using var timer = TimeWatcher.Create().Start();

        try
        {
            logger.Info($"Creating partition connection. DNS: {dnsName} DN: {distinguishedName} User:{user}");

            var ldapConnect = await CreateLdapConnectionAsync(dnsName, user, password, preferredDC);

            // The DN has to be known before the controller search below, which filters on it.
            if (string.IsNullOrEmpty(distinguishedName))
            {
                distinguishedName = ldapConnect.RootDse.DefaultNamingContext;
            }

            AdConnection globalConnect = null;

            if (!string.IsNullOrEmpty(preferredGC))
            {
                globalConnect = await TryCreateConnectionAsync(preferredGC, user, password, LocatorFlags.WriteableRequired, 3268);
            }

            if (globalConnect == null && ldapConnect.RootDse.IsGlobalCatalogReady)
            {
                globalConnect = await TryCreateConnectionAsync(ldapConnect.HostName, user, password, LocatorFlags.WriteableRequired, 3268);
            }

            if (globalConnect == null)
            {
                // Only GCs hosting this domain's naming context are found here. The bound DC is
                // split out because the earlier step already tried it, and its site orders the
                // remaining candidates.
                var domainGCs = (await FindControllersAsync(ldapConnect, distinguishedName, true)).ToArray();
                var connectedDC = domainGCs.FirstOrDefault(item => item.Name.Equals(ldapConnect.HostName, StringComparison.OrdinalIgnoreCase));
                var otherDCs = domainGCs.Where(item => item != connectedDC).ToArray();

                globalConnect = await LocateGlobalCatalogAsync(connectedDC?.Site, otherDCs, user, password);

                // Without a preferred DC, the LDAP connection moves to the host of the GC just
                // found. A bind failure there aborts the whole domain connection through the catch
                // below.
                if (globalConnect != null && string.IsNullOrEmpty(preferredDC))
                {
                    ldapConnect = await CreateConnectionAsync(globalConnect.HostName, user, password, LocatorFlags.WriteableRequired, 389);
                }

                if (globalConnect == null)
                {
                    // The search is repeated forest-wide with no naming-context filter, and hosts
                    // already tried in this domain's list are excluded.
                    var forestDCs = (await FindControllersAsync(ldapConnect, gc: true)).ToArray();

                    globalConnect = await LocateGlobalCatalogAsync(
                        null,
                        forestDCs.Where(item => item.Name != connectedDC?.Name && !domainGCs.Any(d => d.Name == item.Name)), user, password);
                }

                // Used only when the domain is not the forest root domain; otherwise this name has
                // already been covered.
                if (globalConnect == null && ldapConnect.ForestName != dnsName)
                {
                    globalConnect = await TryCreateConnectionAsync(ldapConnect.ForestName, user, password, LocatorFlags.GCRequired | LocatorFlags.WriteableRequired, 3268);
                }

                if (globalConnect == null)
                {
                    logger.Error("No GC were found for " + ldapConnect.DomainName);
                }
            }

            // Read through the LDAP connection, so the DN must be one of its naming contexts or
            // the call throws.
            var domainContext = await GetPartitionDetailsAsync(ldapConnect, distinguishedName);

            logger.Info($"Partition connection established. DNS: {dnsName} DN: {distinguishedName} Elapsed: {timer.Elapsed}");

            // Both connections are keyed by the partition's objectGuid string. The GC wrapper is
            // null when no GC was reached, while the LDAP wrapper is always set.
            return new AdDomainConnection
            {
                DomainId = domainContext.Item1,
                ObjectClass = domainContext.Item2,
                ObjectSid = domainContext.Item3,
                DistinguishedName = distinguishedName,
                LdapConnection = new ManagedConnection(domainContext.Item1, ldapConnect, this, logger),
                GlobalCatalogConnection = globalConnect == null ? null : new ManagedConnection(domainContext.Item1, globalConnect, this, logger)
            };
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to establish partition connection. DNS: {dnsName} DN: {distinguishedName} Elapsed: {timer.Elapsed}", ex);

            throw ExceptionExtension.Translate(ex);
        }
    }

    /// <summary>
    /// Every connection path leads here. The AdConnection is bound before it is returned, so
    /// callers receive either a bound connection or an exception that has already been logged and
    /// is rethrown unchanged.
    /// </summary>
    private async Task<AdConnection> CreateConnectionAsync(string hostName, string user, string password, LocatorFlags flags, int port)
    {
        using var timer = TimeWatcher.Create().Start();

        logger.Info($"Creating connection {hostName}:{port}");

        try
        {
            var conn = new AdConnection(logger, perfCounterService, hostName, AdUtils.GetCredential(user, password), flags, port, settings.Value?.ConnectTimeout);

            await conn.BindAsync();

            logger.Info($"Connected to {conn.HostName}:{port} NC: {conn.RootDse.DefaultNamingContext} Root: {conn.RootDse.RootDomainNamingContext} Elapsed: {timer.Elapsed}");

            return conn;
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to connect to {hostName}:{port}. Elapsed: {timer.Elapsed}", ex);
            throw;
        }
    }

    /// <summary>
    /// A failed preferred DC is only logged; the DNS-name bind that follows throws if it fails too.
    /// </summary>
    private async Task<IConnection> CreateLdapConnectionAsync(string dnsName, string user, string password, string preferredDC)
    {
        AdConnection ldapConnect = null;

        if (!string.IsNullOrEmpty(preferredDC))
        {
            ldapConnect = await TryCreateConnectionAsync(preferredDC, user, password, LocatorFlags.WriteableRequired, 389);
        }

        return ldapConnect ?? await CreateConnectionAsync(dnsName, user, password, LocatorFlags.WriteableRequired, 389);
    }

    /// <summary>
    /// Keeps GCs only and stably sorts those in the given site ahead of the rest. For sites [A, B,
    /// A] with site "A", the order tried is 1, 3, 2. With a null site, the input order is kept.
    /// Returns the first successful bind, or null.
    /// </summary>
    private async Task<AdConnection> LocateGlobalCatalogAsync(string site, IEnumerable<AdController> dcs, string user, string password)
    {
        var gcs = dcs.Where(item => item.IsGC).OrderByDescending(item => site != null && StringComparer.OrdinalIgnoreCase.Equals(item.Site, site));

        foreach (var ctrl in gcs)
        {
            var resultGc = await TryCreateConnectionAsync(ctrl.Name, user, password, LocatorFlags.GCRequired, 3268);

            if (resultGc != null)
            {
                return resultGc;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null instead of throwing, which lets callers chain fallbacks with null checks.
    /// </summary>
    private async Task<AdConnection> TryCreateConnectionAsync(string dnsName, string user, string password, LocatorFlags flags, int port)
    {
        try
        {
            return await CreateConnectionAsync(dnsName, user, password, flags, port);
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to connect to {dnsName}:{port} Flags: {flags}", ex);

            return null;
        }
    }

    /// <summary>
    /// Runs the server search first and returns early when it finds nothing. Otherwise it reads the
    /// FSMO owners once and searches nTDSDSA objects under the same sites container. Controllers
    /// with no nTDSDSA match are dropped, which is how the naming-context and GC filters take
    /// effect on the server list.
    /// </summary>
    private async Task<IEnumerable<AdController>> FindControllersAsync(IConnection connection, string domainContext = null, bool gc = false, string dcName = null, string dcId = null)
    {
        var dcs = (await FindControllersFromServersAsync(connection, dcName, dcId)).ToList();

        if (!dcs.Any())
        {
            return dcs;
        }

        var fsmoRoles = await GetFsmoRolesAsync(connection);
        // 1.2.840.113556.1.4.803 is the Active Directory bitwise-AND matching rule. It selects
        // nTDSDSA objects whose options bit 1 is set, the same bit that IsGC is read from below.
        var filterGc = gc ? "(options:1.2.840.113556.1.4.803:=1)" : string.Empty;
        // "*" is a presence test, matching any nTDSDSA object with at least one master naming
        // context.
        var filterMasterNC = domainContext != null ? EscapeFilterValue(domainContext) : "*";
        var filter = $"(&(objectCategory=nTDSDSA)(msDS-hasMasterNCs={filterMasterNC}){filterGc})";

        var request = new SearchRequest($"CN=Sites,{connection.RootDse.ConfigurationNamingContext}",
            filter,
            SearchScope.Subtree,
            "msDS-SiteName", "invocationId", "whenChanged", "whenCreated", "options", "msDS-hasMasterNCs");

        var response = await connection.ExecuteAsync<SearchResponse>(request);

        foreach (SearchResultEntry entry in response.Entries)
        {
            // The nTDSDSA object is the child of its server object, so the server DN appears
            // inside the nTDSDSA DN.
            var dc = dcs.FirstOrDefault(item => entry.DistinguishedName.Contains(item.ServerDistinguishedName));

            if (dc != null)
            {
                var options = entry.Attributes.GetIntValue("options");

                dc.IsGC = (options & 1) == 1;
                dc.Site = entry.Attributes.GetStringValue("msDS-SiteName");
                dc.NtdsaDistinguishedName = entry.DistinguishedName;
                dc.InvocationId = entry.Attributes.GetGuidValue("invocationId");
                // Missing timestamps become DateTime's default value instead of staying null.
                dc.CreatedDateTime = entry.Attributes.GetDateTimeValue("whenCreated") ?? default;
                dc.ModifiedDateTime = entry.Attributes.GetDateTimeValue("whenChanged") ?? default;
                // A controller counts as DNS-hosting when it masters either DNS application
                // partition. The nTDSDSA value overwrites the one taken from the server object.
                dc.IsDns = entry.Attributes.GetStringValues("msDS-hasMasterNCs")?.Any(a => a.Contains("DC=ForestDnsZones") || a.Contains("DC=DomainDnsZones")) == true;
                // Folds every role whose fSMORoleOwner equals this nTDSDSA DN into one flags
                // value, starting from None.
                dc.FsmoRole = fsmoRoles.Where(a => string.Equals(entry.DistinguishedName, a.Value, StringComparison.OrdinalIgnoreCase))
                                        .Select(a => a.Key)
                                        .Aggregate(ADOperationMasterRole.None, (roles, a) => roles |= a);
            }
        }

        return dcs.Where(dc => dc.NtdsaDistinguishedName != null).ToArray();
    }

    /// <summary>
    /// Lists server objects under CN=Sites, filtered by name or dnsHostName, or else by objectGuid.
    /// A dcName takes precedence over a dcId.
    /// </summary>
    private async Task<IEnumerable<AdController>> FindControllersFromServersAsync(IConnection connection, string dcName = null, string dcId = null)
    {
        string filter = "(objectCategory=server)";

        if (!string.IsNullOrEmpty(dcName))
        {
            var escapedName = EscapeFilterValue(dcName);
            filter = $"(&(objectCategory=server)(|(name={escapedName})(dnsHostName={escapedName})))";
        }
        else if (!string.IsNullOrEmpty(dcId))
        {
            // A dcId that fails to parse keeps the plain server filter, so every server is
            // returned.
            if (Guid.TryParse(dcId, out Guid dcGuid))
            {
                filter = $"(&(objectCategory=server)" + LdapFilterUtils.GetObjectGuidFilter(dcGuid) + ")";
            }
        }

        var request = new SearchRequest($"CN=Sites,{connection.RootDse.ConfigurationNamingContext}",
            filter,
            SearchScope.Subtree,
            "dnsHostName", "name", "serverReference", "msDS-SiteName", "objectGuid", "msDS-hasMasterNCs");

        // With the extended-DN control, DN values come back prefixed with GUID and SID parts. That
        // is why serverReference and the entry's own DN are run through ParseExtendedDN before
        // use.
        request.Controls.Add(new ExtendedDNControl(ExtendedDNFlag.StandardString));

        var response = await connection.ExecuteAsync<SearchResponse>(request);

        return response.Entries.Cast<SearchResultEntry>()
                               .Select(entry =>
                               {
                                   var dc = new AdController
                                   {
                                       Name = entry.Attributes.GetStringValue("dnsHostName") ?? entry.Attributes.GetStringValue("name"),
                                       Site = entry.Attributes.GetStringValue("msDS-SiteName"),
                                       Id = entry.Attributes.GetGuidValue("objectGuid")
                                   };

                                   var serverRef = entry.Attributes.GetStringValue("serverReference");

                                   if (!string.IsNullOrEmpty(serverRef))
                                   {
                                       // serverReference points to the DC's computer object; its
                                       // parts fill the computer DN, SID and id.
                                       serverRef.ParseExtendedDN(out string distinguishedName, out string objectGuidBytes, out string objectSidBytes);

                                       dc.ComputerDistinguishedName = distinguishedName;
                                       dc.ComputerSid = objectSidBytes;
                                       dc.ComputerId = objectGuidBytes;
                                   }

                                   // The plain server DN is what FindControllersAsync matches
                                   // nTDSDSA entries against.
                                   entry.DistinguishedName.ParseExtendedDN(out string serverDn, out _, out _);
                                   
                                   dc.ServerDistinguishedName = serverDn;
                                   dc.IsDns = entry.Attributes.GetStringValues("msDS-hasMasterNCs")?.Any(a => a.Contains("DC=ForestDnsZones") || a.Contains("DC=DomainDnsZones")) == true;

                                   return dc;
                               }).ToArray();
    }

    /// <summary>
    /// Escapes the LDAP filter special characters backslash, asterisk, parentheses and NUL as a
    /// backslash plus two hex digits, in a single pass so output is never escaped twice. Example:
    /// "a*(b)" becomes "a\2a\28b\29". All other characters are copied unchanged.
    /// </summary>
    private static string EscapeFilterValue(string value)
    {
        var builder = new StringBuilder(value.Length);

        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\': builder.Append("\\5c"); break;
                case '*': builder.Append("\\2a"); break;
                case '(': builder.Append("\\28"); break;
                case ')': builder.Append("\\29"); break;
                case '\0': builder.Append("\\00"); break;
                default: builder.Append(ch); break;
            }
        }

        return builder.ToString();
    }
}
