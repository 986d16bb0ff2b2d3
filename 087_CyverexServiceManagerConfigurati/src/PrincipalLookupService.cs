/*
 * Resolves a user or group name to exactly one directory principal, searching either Graph tenants
 * or Active Directory domains through the request service, and reads a Windows user's group SIDs.
 * Each public lookup builds a filter from escaped values and passes it to a private search helper.
 * That helper fans out over every tenant or domain and collects all matches into one list. The
 * caller then insists on a single hit. Errors inside one tenant or domain are logged and skipped,
 * so a failing source can make a lookup report "not found" instead of raising its own error. The
 * membership path first finds the user by SID, then reads that user's tokenGroups attribute.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;
using System.Security.Principal;

namespace Cyverex.ServiceManager.Configuration;

internal sealed class PrincipalLookupService : IPrincipalLookupService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;

    public PrincipalLookupService(ILog logger,
        IRequestService requestService)
    {
        this.logger = logger;
        this.requestService = requestService;
    }

    /// <summary>
    /// Passes a null tenant, so the match runs against mail or displayName in every tenant. Zero
    /// hits throws PrincipalNotFoundException. Two or more hits throws NameAmbiguityException, even
    /// when they come from different tenants. The result Id is the object's Graph id.
    /// </summary>
    public async Task<PrincipalLookupResult> LookupAzureGroupAsync(string name)
    {
        // The name appears in two comparisons, so it is escaped in each place where it is embedded
        // in the filter.
        string filter = $"mail eq '{UriHelper.EscapeValue(name)}' or displayName eq '{UriHelper.EscapeValue(name)}'";

        IEnumerable<GraphObject> found =
            await FindOfficeItemsAsync("groups", filter, null);

        if (!found.Any())
        {
            throw new PrincipalNotFoundException("group", name);
        }

        // found is a List built by the helper, so Count() and First() read the collected results
        // without issuing another query.
        if (found.Count() > 1)
        {
            throw new NameAmbiguityException("group");
        }

        GraphObject entity = found.First();

        return new PrincipalLookupResult
        {
            Id = entity.GetId(),
            SystemId = entity.GetManagedSystemId(),
            Name = name,
            Entity = entity
        };
    }

    /// <summary>
    /// A null or empty tenantId widens the search to all tenants. Otherwise only the given tenant
    /// is queried. Users match on mail or userPrincipalName.
    /// </summary>
    public async Task<PrincipalLookupResult> LookupAzureUserAsync(string name, string tenantId)
    {
        string filter = $"mail eq '{UriHelper.EscapeValue(name)}' or userPrincipalName eq '{UriHelper.EscapeValue(name)}'";

        IEnumerable<GraphObject> found = await FindOfficeItemsAsync("users",
            filter, tenantId);

        if (!found.Any())
        {
            throw new PrincipalNotFoundException("user", name);
        }

        if (found.Count() > 1)
        {
            throw new NameAmbiguityException("user");
        }

        GraphObject entity = found.First();

        return new PrincipalLookupResult
        {
            Id = entity.GetId(),
            SystemId = entity.GetManagedSystemId(),
            Name = name,
            Entity = entity
        };
    }

    /// <summary>
    /// A NetBIOS-style name is split into a domain part and an account part. Only the account is
    /// matched, against sAMAccountName, and only in domains whose name or netbiosName equals the
    /// domain part. Any other name is tried as both a UPN and a sAMAccountName in every domain.
    /// Either branch is narrowed further by domainId when one is given. The result Id is the SID
    /// string, not the Graph id.
    /// </summary>
    public async Task<PrincipalLookupResult> LookupWindowsUserAsync(string name, string domainId)
    {
        IEnumerable<GraphObject> found;

        if (name.IsNetbiosName())
        {
            (string domain, string accountName) = name.SplitNetbiosName();

            string filter = "objectCategory eq 'user' and " +
                $"sAMAccountName eq '{UriHelper.EscapeValue(accountName)}'";

            found = await FindDirectoryPrincipalsAsync(filter, domain, domainId);
        }
        else
        {
            string filter = "objectCategory eq 'user' and " +
                $"(userPrincipalName eq '{UriHelper.EscapeValue(name)}' or " +
                $"sAMAccountName eq '{UriHelper.EscapeValue(name)}') ";

            found = await FindDirectoryPrincipalsAsync(filter, null, domainId);
        }

        if (!found.Any())
        {
            throw new PrincipalNotFoundException("user", name);
        }

        if (found.Count() > 1)
        {
            throw new NameAmbiguityException("user");
        }

        GraphObject entity = found.First();

        (string sid, bool builtin) = ExtractObjectSid(entity, "user");

        return new PrincipalLookupResult
        {
            Id = sid,
            Builtin = builtin,
            SystemId = entity.GetManagedSystemId(),
            Name = name,
            AlternateName = name.IsUpn() ?
                entity.Get<string>("msDS-PrincipalName", null) :
                entity.Get<string>("userPrincipalName", null),
            Entity = entity
        };
    }

    /// <summary>
    /// Unlike the user lookup, a plain group name is matched only on sAMAccountName and cannot be
    /// narrowed by domain id. The same group name in two domains therefore throws
    /// NameAmbiguityException.
    /// </summary>
    public async Task<PrincipalLookupResult> LookupWindowsGroupAsync(string name)
    {
        IEnumerable<GraphObject> found;

        if (name.IsNetbiosName())
        {
            (string domain, string accountName) = name.SplitNetbiosName();

            string filter = "objectCategory eq 'group' and " +
                $"sAMAccountName eq '{UriHelper.EscapeValue(accountName)}'";

            found = await FindDirectoryPrincipalsAsync(filter, domain, null);
        }
        else
        {
            string filter = "objectCategory eq 'group' and " +
                           $"sAMAccountName eq '{UriHelper.EscapeValue(name)}'";

            found = await FindDirectoryPrincipalsAsync(filter, null, null);
        }

        if (!found.Any())
        {
            throw new PrincipalNotFoundException("group", name);
        }

        if (found.Count() > 1)
        {
            throw new NameAmbiguityException("group");
        }

        GraphObject entity = found.First();

        (string sid, bool builtin) = ExtractObjectSid(entity, "group");

        return new PrincipalLookupResult
        {
            Id = sid,
            Builtin = builtin,
            SystemId = entity.GetManagedSystemId(),
            Name = name,
            Entity = entity
        };
    }

    /// <summary>
    /// Returns null in two cases: the SID matches no user in any domain, or reading the membership
    /// fails. Callers must treat null separately from an empty list.
    /// </summary>
    public async Task<IEnumerable<string>?> GetWindowsUserMembershipAsync(string userSid)
    {
        logger.Info($"Looking for an AD user membership. Sid: {userSid}");

        GraphObject? user = await SearchUserBySidAsync(userSid);

        if (user is null)
        {
            logger.Warn($"Unable to find a user. Sid: {userSid}");
            return null;
        }

        List<string>? membership = await GetUserMembershipAsync(user.GetObjectPath());

        if (membership is null)
        {
            logger.Warn($"Empty membership for user: {userSid}");
        }

        return membership;
    }

    /// <summary>
    /// Without a tenantId, the tenant list is fetched with only the id attribute, and each tenant
    /// is queried in turn. If listing the tenants fails, the outer catch returns the list empty. If
    /// one tenant fails, that tenant is skipped, and matches from the tenants already queried stay
    /// in the list.
    /// </summary>
    private async Task<IEnumerable<GraphObject>> FindOfficeItemsAsync(string path, string filter, string? tenantId)
    {
        List<GraphObject> found = new List<GraphObject>();

        try
        {
            logger.Info($"Looking for a principal. Path: {path} Filter: {filter}");

            string[] tenants;

            if (string.IsNullOrEmpty(tenantId))
            {
                // Search all tenants.
                IEnumerable<GraphObject> entities =
                    await requestService.SearchAllAsync(GraphPath.Tenants, new String[] { "id" });

                tenants = entities.Select(c => c.GetId()).ToArray();
            }
            else
            {
                tenants = new string[] { tenantId };
            }

            foreach (string nextTenantId in tenants)
            {
                try
                {
                    QueryOption[] options = new QueryOption[]
                    {
                    new FilterOption(filter)
                    };

                    // Builds the per-tenant collection path from the tenants root, the tenant id
                    // and the requested collection, such as "users" or "groups".
                    string targetPath = GraphPath.Build(GraphPath.MsGraphTenants, nextTenantId, path);

                    List<GraphObject> entities = await requestService.SearchAllAsync(targetPath, options: options);

                    foreach (GraphObject item in entities)
                    {
                        logger.Warn($"Found a principal: {item}");
                    }

                    found.AddRange(entities);
                }
                catch (Exception e)
                {
                    logger.Warn($"Unable to find a principal. Path: {path} Filter: {filter} Tenant: {nextTenantId}", e);
                    // Skip the error.
                }
            }
        }
        catch (Exception e)
        {
            logger.Warn($"Unable to enum tenants: {e.Message}");
            // Skip the error.
        }

        return found;
    }

    private async Task<IEnumerable<GraphObject>> FindDirectoryPrincipalsAsync(string filter, string? accountDomain, string? domainId)
    {
        List<GraphObject> found = new List<GraphObject>();

        // The domain enumeration is outside any try block. A failure here propagates to the public
        // lookup, unlike the tenant enumeration in FindOfficeItemsAsync, which is caught.
        IEnumerable<msAdPartition> domains = await requestService.SearchAllAsync<msAdPartition>(GraphPath.MsAdDomains);

        // Filter using the provided domain Id or NetBIOS name.
        foreach (msAdPartition partition in domains
            .Where(d => string.IsNullOrEmpty(domainId) || d.id.IsIdEqual(domainId))
            .Where(partition =>
                partition.IsNotNullValue("domainSid") &&
                (accountDomain.IsEmpty() ||
                 accountDomain.Is(partition.name) ||
                 accountDomain.Is(partition.netbiosName))))
        {
            try
            {
                string target = $"{GraphPath.MsAdDomains}/{partition.GetId()}/directoryObjects";

                QueryOption[] options = new QueryOption[]
                {
                    new FilterOption(filter)
                };

                // Each matching partition is queried separately. Results from several domains are
                // concatenated, which is how duplicates across domains reach the ambiguity check.
                List<GraphObject> entity = await requestService.SearchAllAsync(target, options:options);

                found.AddRange(entity);
            }
            catch (Exception e)
            {
                logger.Warn($"Unable to query Active Directory {partition.name}", e);
                // Skip the error
            }
        }

        return found;
    }

    /// <summary>
    /// Takes the SID in string form and converts it to base64 for a binary objectSid comparison.
    /// Domains are tried in enumeration order, and the first user found wins, so later domains are
    /// not queried. Only objectPath is requested, because the caller needs nothing else. Returns
    /// null when no domain matches or the domains cannot be listed.
    /// </summary>
    private async Task<GraphObject?> SearchUserBySidAsync(string sidSddl)
    {
        try
        {
            // Use the fastest strategy.
            IEnumerable<GraphObject> domains = await requestService.SearchAllAsync(GraphPath.MsAdDomains,
                null, null, ExecutionFlow.Parallel);

            foreach (GraphObject domain in domains)
            {
                try
                {
                    QueryOption[] options = new QueryOption[]
                    {
                        new FilterOption($"objectSid eq binary'{sidSddl.SidToBase64()}' and objectCategory eq 'user'")
                    };

                    // SearchFirstAsync yields null when the domain has no match, and the loop then
                    // moves on to the next domain.
                    GraphObject? principal = await requestService.SearchFirstAsync(new string[] { GraphPath.MsAdDomains, domain.GetId(),
                        "directoryObjects" }, new string[] { "objectPath" }, options);


                    if (principal is not null)
                    {
                        return principal;
                    }
                }
                catch (Exception e)
                {
                    logger.Info($"Unable to find a user by sid {sidSddl}: {e.Message}");
                    // Search the next domain.
                }
            }
        }
        catch (Exception e)
        {
            logger.Info($"Unable to enum AD domains: {e.Message}");
            // There may be no AD domains.
        }

        return null;
    }

    /// <summary>
    /// Reads the computed tokenGroups attribute for the user's object path, drops builtin SIDs, and
    /// returns the remaining SIDs as strings. Any failure while reading or converting returns null
    /// rather than a partial list.
    /// </summary>
    private async Task<List<string>?> GetUserMembershipAsync(string userPath)
    {
        try
        {
            GraphObject user = await requestService.GetAsync(userPath, new string[] { "tokenGroups" });

            IEnumerable<SecurityIdentifier> tokenGroups = user.GetTokenGroups();

            logger.Info($"Token groups count: {tokenGroups.Count()} User: {userPath}");

            return tokenGroups
                .Where(item => !item.IsBuiltin())
                .Select(sid => sid.ToString()).ToList();
        }
        catch (Exception e)
        {
            logger.Warn($"Unable to retrieve user membership. Path: {userPath}", e);
        }

        return null;
    }

    /// <summary>
    /// Returns the SID string together with whether it is a builtin SID. A missing or unreadable
    /// objectSid is logged with its raw value and then raised as PrincipalIdNotFoundException,
    /// labelled with the principal type.
    /// </summary>
    private (string sid, bool builtin) ExtractObjectSid(GraphObject principal, string type)
    {
        SecurityIdentifier? sid = principal.GetObjectSid();

        if (sid is null)
        {
            logger.Warn($"SID is missing. Object: {principal} Value: {principal.Get("objectSid")}");
            throw new PrincipalIdNotFoundException(type);
        }

        return (sid.ToString(), sid.IsBuiltin());
    }
}
