/*
 * Resolves users, teams and channels in tenants reached through the request service, returning the
 * first match or null. Each public lookup takes an optional tenant id; when it is null, the ids of
 * all tenants from GetTenantsAsync are searched in turn and the first hit wins. Names are escaped
 * with UriHelper.EscapeValue before being placed in OData-style eq filters. User queries that fail
 * are logged and treated as no match, while failures in the team, channel and tenant queries reach
 * the caller.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;
namespace Cyverex.ServiceManager.Alerting;

/// <summary>
/// A service for looking up identities
/// </summary>
public class IdentityLookup : IIdentityLookup
{
    #region fields

    private readonly log4net.ILog logger;
    private readonly IRequestService requestService;

    #endregion

    #region constructors

    /// <summary>
    /// Constructs an identity lookup.
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="requestService"></param>
    public IdentityLookup(log4net.ILog logger, IRequestService requestService)
    {
        this.logger = logger;
        this.requestService = requestService;
    }

    #endregion

    #region methods

    /// <inheritdoc/>
    public async Task<GraphObject?> LookupAnyUserAsync(IEnumerable<string> addresses, string? tenantId = null)
    {
        // With no tenant given, all tenant ids are fetched once before any search; with tenantId
        // "t1" only ["t1"] is searched.
        string[] tenantIds = tenantId is null
            ? await GetTenantsAsync()
            : new[] { tenantId };

        // Address order outranks tenant order: for addresses [a, b] and tenants [t1, t2] the
        // probes run a/t1, a/t2, b/t1, b/t2 and stop at the first match. No addresses or no
        // tenants give null without any user query.
        foreach(var address in addresses)
            foreach(var id in tenantIds)
            {
                // FindUserAddressAsync returns null both when nothing matches and when the query
                // throws, so a failing tenant is skipped and the loop goes on.
                var result = await FindUserAddressAsync(id, address);
                if (result is not null)
                    return result;
            }
        return null;
    }

    /// <inheritdoc/>
    public async Task<GraphObject?> LookupTeamAsync(string name, string? tenantId = null)
    {
        string[] tenantIds = tenantId is null
            ? await GetTenantsAsync()
            : new[] { tenantId };

        foreach(var id in tenantIds)
        {
            var filter = $"displayName eq '{UriHelper.EscapeValue(name)}'";

            // Search the team by name
            var team = await requestService.SearchFirstAsync(new[]
                {
                    GraphPath.MsGraphTenants,
                    id,
                    "teams"
                },
                options: new FilterOption[] { new(filter) });

            if (team is not null)
            {
                logger.Debug($"Team was found: {team} Tenant: {tenantId}");
                return team;
            }
        }

        return null;
    }

    /// <inheritdoc/>
    public async Task<GraphObject?> LookupChannelAsync(string name, string teamId, string? tenantId = null)
    {
        string[] tenantIds = tenantId is null
            ? await GetTenantsAsync()
            : new[] { tenantId };

        foreach(var id in tenantIds)
        {
            var filter = $"displayName eq '{UriHelper.EscapeValue(name)}'";

            // The same teamId is placed under each tenant's path in turn, and the escaped name
            // must equal the channel's displayName.
            var collection = await requestService.SearchAsync(
                GraphPath.Build(
                        GraphPath.MsGraphTenants,
                        id,
                        "teams",
                        teamId,
                        "channels"),
                        options: new FilterOption[] { new(filter) });

            // Get the collection and one page.
            var result = await collection.GetOnePageReader().FirstOrDefaultAsync();
            // Only the first item of the first page is read, so later pages are never requested.
            if (result is not null)
                return result;
        }

        return null;
    }

    /// <inheritdoc/>
    public Task<GraphObject?> LookupUserAsync(string name, string? tenantId = null) =>
        LookupAnyUserAsync(new[] { name }, tenantId);

    #endregion

    #region internals

    /// <summary>
    /// Lookup user by email or userprincipalname
    /// </summary>
    /// <param name="tenantId"></param>
    /// <param name="name"></param>
    private async Task<GraphObject?> FindUserAddressAsync(string tenantId, string name)
    {
        try
        {
            string nameQuery;

            // The one escaped value is matched against mail or userPrincipalName, so either form
            // of address finds the user.
            nameQuery = $"mail eq '{UriHelper.EscapeValue(name)}' or userPrincipalName eq '{UriHelper.EscapeValue(name)}'";

            var result = await requestService.SearchFirstAsync(
                new[]
                    {
                        GraphPath.MsGraphTenants,
                        tenantId,
                        "users"
                    },
                options: new FilterOption[] { new(nameQuery) });

            if (result is not null)
                logger.Info($"User was found: {result} Tenant: {tenantId}");
            return result;
        }
        catch (Exception ex)
        {
            // The exception is logged with the name and tenant and then turned into null, which
            // LookupAnyUserAsync treats as no match.
            logger.Warn($"Failed to find user '{name}' in tenant {tenantId}", ex);
        }
        return null;
    }

    /// <summary>
    /// Gets tenants that we can query.
    /// </summary>
    private async Task<string[]> GetTenantsAsync()
    {
        // Only the id attribute is requested; the order the search returns tenants in decides
        // which tenant is tried first, and errors here are not caught.
        return (await requestService.SearchAllAsync(
            GraphPath.Tenants,
            attributes: new[] { "id" },
            options: null))
            .Select(t => t.GetId()).ToArray();
    }
    #endregion
}
