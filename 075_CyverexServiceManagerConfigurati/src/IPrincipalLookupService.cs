using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Configuration.Contracts;

/// <summary>
/// Resolves user and group names to principals in Azure tenants or Windows domains.
/// </summary>
public interface IPrincipalLookupService
{
    /// <summary>
    /// Lookup an Azure group by its name.
    /// </summary>
    /// <param name="name">The name to look up.</param>
    /// <returns>A GraphObject.</returns>
    Task<PrincipalLookupResult> LookupAzureGroupAsync(string name);

    /// <summary>
    /// Lookup Windows group by name.
    /// </summary>
    /// <param name="name">The name of the group.</param>
    /// <returns>A GraphObject.</returns>
    Task<PrincipalLookupResult> LookupWindowsGroupAsync(string name);

    /// <summary>
    /// Lookup an Azure user by its name. If tenant is NULL, it will try to locate the user in all
    /// tenants being managed.
    /// </summary>
    /// <param name="name">The getid to look up.</param>
    /// <param name="tenantId">An optional tenant Id to restrict the lookup to a single tenant.</param>
    /// <returns>A GraphObject.</returns>
    Task<PrincipalLookupResult> LookupAzureUserAsync(string name, string tenantId = null);

    /// <summary>
    /// Lookup a domain user by its name.
    /// </summary>
    /// <param name="name">The getid to look up.</param>
    /// <param name="domainId">An optional domain controller Id to restrict the lookup to a single service instance.</param>
    /// <returns>A GraphObject.</returns>
    Task<PrincipalLookupResult> LookupWindowsUserAsync(string name, string domainId = null);

    /// <summary>
    /// Enumerate all members of a group.
    /// </summary>
    /// <param name="name"></param>
    /// <returns>A list of user names.</returns>
    Task<IEnumerable<string>> GetWindowsUserMembershipAsync(string name);
}
