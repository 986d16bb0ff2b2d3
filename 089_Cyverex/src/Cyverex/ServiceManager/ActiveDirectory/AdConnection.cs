/*
 * Wraps a System.DirectoryServices.Protocols LdapConnection for Active Directory. The constructor
 * sets up a sealed, Negotiate-authenticated LDAP v3 session that does not chase referrals.
 * BindAsync binds and then loads the RootDse. Every public request path sends through SendRequest,
 * which logs the request and records a performance counter operation for it. The targetName field
 * labels those logs and counters; it is set at construction and refreshed after binding.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Ensure.That;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory;

internal class AdConnection : IConnection
{
    private readonly NetworkCredential credential;
    private readonly LdapConnection ldapConnection;
    private readonly IPerfCounterService perfCounterService;
    private string targetName;
    private readonly ILog log;

    public AdConnection(ILog log,
        IPerfCounterService perfCounterService,
        string hostName,
        NetworkCredential credential,
        LocatorFlags locatorFlags = 0,
        int ldapPort = 389,
        TimeSpan? timeout = null)
    {
        EnsureArg.IsNotNull(hostName, nameof(hostName));
        EnsureArg.IsInRange((ushort)ldapPort, ushort.MinValue, ushort.MaxValue, nameof(ldapPort));

        Port = ldapPort;

        // Port 3268 is the global catalog port, so host "dc1" on 3268 gives "dc1/GC" and on 389
        // gives "dc1/LDAP".
        targetName = ldapPort == 3268 ? $"{hostName}/GC" : $"{hostName}/LDAP";
        this.credential = credential;
        this.perfCounterService = perfCounterService;
        this.log = log;


        // Without a credential, the connection is built from the host string alone and no explicit
        // credential is handed to the library.
        ldapConnection = credential != null
            ? new LdapConnection(new LdapDirectoryIdentifier($"{hostName}:{ldapPort}"), credential)
            : new LdapConnection($"{hostName}:{ldapPort}");

        // A null or zero timeout leaves the library's default timeout in place.
        if (timeout.HasValue && timeout.Value != default)
        {
            ldapConnection.Timeout = timeout.Value;
        }

        ldapConnection.SessionOptions.LocatorFlag = locatorFlags;
        ldapConnection.SessionOptions.Sealing = true;
        ldapConnection.AuthType = AuthType.Negotiate;
        ldapConnection.SessionOptions.ProtocolVersion = 3;
        // Referrals are not followed, and the callbacks assigned below do no connection management
        // of their own.
        ldapConnection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
        ldapConnection.SessionOptions.RootDseCache = true;
        ldapConnection.SessionOptions.ReferralCallback = new ReferralCallback
        {
            DereferenceConnection = DereferenceConnection,
            NotifyNewConnection = NotifyOfNewConnection,
            QueryForConnection = QueryForConnection
        };
    }

    internal async Task BindAsync()
    {
        // Binding is synchronous despite the async signature; only the RootDse load is awaited.
        ldapConnection.Bind();

        // After binding, the session's HostName names the server actually reached, so the label is
        // rebuilt from it with the same GC/LDAP rule.
        if (ldapConnection.SessionOptions?.HostName != null)
        {
            targetName = Port == 3268
                ? $"{ldapConnection.SessionOptions?.HostName}/GC"
                : $"{ldapConnection.SessionOptions?.HostName}/LDAP";
        }

        // CreateAsync receives this connection, so it must run after Bind. Until it completes,
        // RootDse is null and ForestName, DomainName and HostName cannot be read.
        RootDse = await RootDse.CreateAsync(this);
    }

    public RootDse RootDse { get; private set; }

    public string ForestName => AdUtils.GetDomainDnsNameFromDn(RootDse.RootDomainNamingContext);
    public string DomainName => AdUtils.GetDomainDnsNameFromDn(RootDse.DefaultNamingContext);

    public string HostName => RootDse.DnsHostName;
    public int Port { get; }

    public string User
    {
        get
        {
            if (credential == null)
            {
                return null;
            }

            // With a domain set, "CORP" and "svc" give "CORP\svc"; otherwise the bare user name is
            // returned.
            return string.IsNullOrEmpty(credential.Domain)
                ? credential.UserName
                : credential.Domain + "\\" + credential.UserName;
        }
    }

    public string Password => credential?.Password;

    /// <summary>
    /// Runs synchronously on the caller's thread and returns an already completed task; the cast
    /// throws if the response is not of type R.
    /// </summary>
    public Task<R> ExecuteAsync<R>(DirectoryRequest request)
        where R : DirectoryResponse => Task.FromResult((R)Execute(request));

    public Task<DirectoryResponse> ExecuteAsync(DirectoryRequest request) =>
        ExecuteAsync<DirectoryResponse>(request);

    private DirectoryResponse Execute(DirectoryRequest request)
    {
        DirectoryResponse result = SendRequest(request);

        // An error carried inside the response is only logged at Info level and the response is
        // still returned, so callers must inspect it themselves.
        var response = result.ToException();

        if (response != null)
        {
            log.Info($"Unhandled LDAP exception: {response.Message}");
        }

        return result;
    }

    public Task<IEnumerable<SearchResultEntry>> SearchAllAsync(SearchRequest request, int pageSize = 2_000)
    {
        // Page through the results
        var pageControl = request.GetControl<PageResultRequestControl>();

        if (pageControl == null)
        {
            pageControl = new PageResultRequestControl(pageSize);
            request.Controls.Add(pageControl);
        }

        var result = new List<SearchResultEntry>();

        while (true)
        {
            var response = (SearchResponse)SendRequest(request);
            response.CheckError();

            foreach (SearchResultEntry entry in response.Entries)
            {
                result.Add(entry);
            }

            var pageResponse = response.GetControl<PageResultResponseControl>();

            // A missing response control or an empty cookie means no pages remain. Otherwise the
            // cookie is copied into the request for the next round, and all entries stay in memory
            // until the loop ends.
            if ((pageResponse?.Cookie?.Length ?? 0) == 0)
            {
                break;
            }

            pageControl.Cookie = pageResponse.Cookie;
        }

        return Task.FromResult<IEnumerable<SearchResultEntry>>(result);
    }

    public DirectoryResponse SendRequest(DirectoryRequest request)
    {
        // Get is told whether debug logging is on, and its result may be null, which is why every
        // use below is guarded.
        var requestInfo = RequestInfo.Get(request, log.IsDebugEnabled);

        try
        {
            if (log.IsDebugEnabled && requestInfo != null)
            {
                log.Debug($"LDAP: {requestInfo.ClrTypeName} Host: {targetName} {requestInfo.Description}");
            }

            // The counter operation is disposed when the try block exits, including on failure; a
            // request with no RequestInfo is counted as type other.
            using var op = perfCounterService.Create(performanceCounterClassification.outbound,
                counterTargetSystemType.activeDirectory, targetName, requestInfo?.Path, requestInfo?.Type ?? requestType.other, 
                severity.warning);

            var result = ldapConnection.SendRequest(request);

            // Was it a search?

            if (result is SearchResponse response)
            {
                // A search counts its returned entries (zero when there are none); any other
                // request counts as one item.
                op.AddProcessedItems(response.Entries?.Count ?? 0);
            }
            else
            {
                op.AddProcessedItems(1);
            }

            return result;
        }
        catch (Exception ex)
        {
            // If the first lookup gave no description, it is rebuilt in full detail so the warning
            // still describes the failed request.
            string message = requestInfo?.Description ?? RequestInfo.Get(request, true).Description;

            log.Warn($"LDAP: Request failed {requestInfo?.ClrTypeName} Host: {targetName} {message}");

            // The caught exception is replaced by its translated form before being rethrown.
            throw ex.Translate();
        }
    }

    /// <summary>
    /// Uses Begin/EndSendRequest and so bypasses SendRequest's logging and counters; like Execute,
    /// it only logs an error response and returns it.
    /// </summary>
    private Task<DirectoryResponse> SendRequestAsync(DirectoryRequest request,
        PartialResultProcessing resultProcessing)
    {
        return Task.Factory.FromAsync<DirectoryRequest, PartialResultProcessing, DirectoryResponse>(
            ldapConnection.BeginSendRequest,
            a =>
            {
                var response = ldapConnection.EndSendRequest(a);
                var exception = response.ToException();

                if (exception != null)
                {
                    log.Info("LDAP: async op failed", exception);
                }

                return response;
            }, request, resultProcessing, null);
    }

    /// <summary>
    /// Referral callback that takes no action on the dereferenced connection.
    /// </summary>
    private void DereferenceConnection(LdapConnection primaryConnection, LdapConnection connectionToDereference)
    {
    }

    private bool NotifyOfNewConnection(
        LdapConnection primaryConnection,
        LdapConnection referralFromConnection,
        string newDistinguishedName,
        LdapDirectoryIdentifier identifier,
        LdapConnection newConnection,
        NetworkCredential credential,
        long currentUserToken,
        int errorCodeFromBind)
    {
        // Accepts every new referral connection.
        return true;
    }

    private LdapConnection QueryForConnection(LdapConnection primaryConnection,
        LdapConnection referralFromConnection, string newDistinguishedName,
        LdapDirectoryIdentifier identifier, NetworkCredential credential, long currentUserToken)
    {
        // Returning null supplies no existing connection for the referral.
        return null;
    }
}
