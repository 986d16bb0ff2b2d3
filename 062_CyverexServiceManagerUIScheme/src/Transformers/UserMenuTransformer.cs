/*
 * Fills a user-menu template with the signed-in user's name and role names. Transform finds two
 * placeholder Text components by their literal values and overwrites them. For identities whose
 * idp claim is office365, it also sets the init action's saved value to the user name. Role names
 * come from the principal's role claims. They are looked up in the graph roles collection with a
 * filter built from those claims and cached for two hours per filter string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Parts;
using Ensure.That;
using log4net;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

internal class UserMenuTransformer : TransformerBase, IUIComponentTransformer<UserMenu>
{
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Prefix of the cache key; the full filter string is appended to it.
    /// </summary>
    private const string ClaimToRoleNameCacheKey = "ClaimToRoleNameCacheKey_";

    public UserMenuTransformer(
        ISchema edmScheme,
        IQueryFactory queryFactory,
        IExternalRequestService requestService,
        ICacheService cacheService,
        ILog log)
        : base(edmScheme, queryFactory, requestService, log)
    {
        _cacheService = cacheService;
    }

    public async Task<UserMenu> Transform(UserMenu source, IUISchemeContext context,
        DynamicUIScheme dynamicUIScheme)
    {
        EnsureArg.IsNotNull(source, nameof(source));
        EnsureArg.IsNotNull(context, nameof(context));
        EnsureArg.IsNotNull(context.Principal, nameof(context.Principal));

        // The placeholders are found by their text, so the template must contain Text components
        // whose values are exactly "username" and "role".
        var nameComponent = source.Components.FindComponent<Text>(t => t.Value == "username");
        var roleComponent = source.Components.FindComponent<Text>(t => t.Value == "role");

        // Both lookups run before any value is changed, so an invalid template throws without
        // altering either component.
        if (nameComponent == null || roleComponent == null) throw new InvalidUISchemeException();

        nameComponent.Value = context.Principal.Identity.Name;

        // Only the first idp claim is compared against "office365".
        if (context.Principal.GetClaimsByShortTypeName("idp")?.FirstOrDefault()?.Value == "office365")
            ((source.InitAction as ClickAction).Handler as SaveSettingsHandler).Value = context.Principal.Identity.Name;

        // Only claims of the standard role claim type are collected; other claim types are
        // ignored.
        var claims = context.Principal.FindAll("http://schemas.microsoft.com/ws/2008/06/identity/claims/role")
            .Select(x => x.Value).ToArray();

        var roles = await ConvertClaimsToRoleNamesAsync(claims);

        // Role names are joined with ", ", so the roles "Admin" and "Reader" are shown as "Admin,
        // Reader".
        roleComponent.Value = string.Join(", ", roles);

        return source;
    }

    private async Task<IEnumerable<string>> ConvertClaimsToRoleNamesAsync(IEnumerable<string> claims)
    {
        // A principal with no role claims shows the single role "Unknown" and triggers no query.
        if (claims == null || !claims.Any()) return new[] { "Unknown" };

        // Single quotes are doubled as in OData string literals. For example, claims a and O'b
        // give "claim eq 'a' or claim eq 'O''b'".
        var filter = string.Join(" or ", claims.Select(c => $"claim eq '{c?.Replace("'", "''")}'"));

        // The key holds the whole filter, so the same claims in a different order create a
        // separate cache entry. Entries expire two hours after they are added, whether or not they
        // are read.
        return await _cacheService.GetOrAddAbsoluteAsync(ClaimToRoleNameCacheKey + filter,
            async () =>
            {
                var queryOptions = new QueryOption[]
                {
                    new FilterOption(filter)
                };

                // Only the name and claim attributes are requested, and each result is reduced to
                // its name through GetName.
                var graphObjects = await RequestService.SearchAllAsync(new[] { GraphPath.Roles }, new[] { "name", "claim" },
                    queryOptions);
                return graphObjects.Select(x => x.GetName()).ToArray();
            }, TimeSpan.FromHours(2)
        );
    }
}
