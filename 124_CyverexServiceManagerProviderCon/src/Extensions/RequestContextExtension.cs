/*
 * Checks on a RequestContext: role membership, and whether an ID matches the external account ID.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Service.Contracts;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions;
public static class RequestContextExtension
{
    public static bool IsInRole(this RequestContext context, string role)
    {
        // A null context or a null role list counts as not in the role.
        if (context?.AccountRoles is null)
            return false;

        return context.AccountRoles.Contains(role);
    }

    ///<summary>
    ///Check if an ID is equal to the external account ID.
    ///</summary>
    public static bool CheckExternalAccountId(this RequestContext context, string externalId)
    {
        // A null or empty ID never matches, even if the account's external ID is also empty.
        if (string.IsNullOrEmpty(externalId))
            return false;

        return externalId.IsIdEqual(context.ExternalAccountId);
    }
}
