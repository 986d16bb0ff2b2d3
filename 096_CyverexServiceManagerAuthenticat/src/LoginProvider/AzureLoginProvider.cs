/*
 * Signs a user in against Azure AD through a Microsoft Graph client and turns the Graph user into
 * an Identity with externalId, on-premises SID and group SID claims. The user is read from /me
 * first, then from a /users search by principal name. Group ids are paged from
 * /me/transitiveMemberOf. BuildRequiredClaims repeats the lookup with the token held by an
 * existing identity and appends the same optional claims to it. Failures at each stage are logged
 * at Info and yield null or no extra claims instead of exceptions.
 */
using System.Linq;
using System.Security.Claims;
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authentication.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;

namespace Cyverex.ServiceManager.Authentication.LoginProvider;

/// <summary>
/// Flattened view of a Graph user, built only by GetUserPropsAsync.
/// </summary>
internal class AzureUser
{
    /// <summary>
    /// Ids of all groups reached transitively. This is an empty array when the user belongs to
    /// none.
    /// </summary>
    internal string[] GroupIds { get; set; }

    internal string Id { get; set; }

    internal string Name { get; set; }

    internal string OnPremId { get; set; }
}

internal sealed partial class AzureLoginProvider : BaseLoginProvider
{
    private readonly IGraphClientFactory clientFactory;
    private readonly log4net.ILog logger;

    public AzureLoginProvider(log4net.ILog logger, IGraphClientFactory clientFactory) : base(logger,
        IdentitySource.Azure)
    {
        this.clientFactory = clientFactory;
        this.logger = logger;
    }

    public override async Task<Identity> TryLoginAsync(string username, string password)
    {
        try
        {
            // The client is built from the raw credentials. A failure here is caught below and
            // returns null.
            var client = clientFactory.GetMsGraphClient(username, password, null);
            var user = await GetUserAsync(client, username);

            // Null when both the /me and the /users lookups fail or find nothing.
            if (user == null)
            {
                logger.Info($"Azure auth: Unable to retrieve Azure user props. User: {username}");
                return null;
            }

            logger.Info(
                $"Azure auth: User {user.Name} has logged in. Id:{user.Id} OnPremId: {user?.OnPremId} Group: {user?.GroupIds?.Count()}");

            // Username is the userPrincipalName returned by Graph, not the text the user typed.
            var result = new Identity
                { Username = user.Name, ExternalId = user.Id, IdentitySource = IdentitySource };

            result.Claims.Add(new Claim("externalId", user.Id));
            // The SID and group claims are added only when Graph returned them.
            if (user?.OnPremId != null)
                result.Claims.Add(new Claim("onPremisesSecurityIdentifier", user.OnPremId));
            if (user?.GroupIds != null)
                result.Claims.AddRange(user?.GroupIds.Select(g =>
                    new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid", g)));

            return result;
        }
        catch (Exception ex)
        {
            logger.Info($"Azure auth: Failed to check a password against Azure. User:{username} Error: {ex.Message}");
        }

        return null;
    }

    public override async Task BuildRequiredClaims(Identity identity)
    {
        // Throws on a null identity before any token or Graph work.
        EnsureArg.IsNotNull(identity);

        var token = identity.BuildAuthToken();

        // With no token there is nothing to query, so the identity keeps only the claims it
        // already has.
        if (token == null)
        {
            logger.WarnFormat("Azure auth: Access token is null");
            return;
        }

        try
        {
            var client = clientFactory.GetMsGraphClient(token);
            // identity.Username serves as the principal name for the /users fallback search.
            var user = await GetUserAsync(client, identity.Username);
            if (user != null)
            {
                logger.Info(
                    $"Azure auth: Retrived additional claims for {identity.Username} OnPremId: {user?.OnPremId} Groups: {user?.GroupIds?.Count()}");

                // Claims are appended without checking for existing claims of the same type.
                if (user?.OnPremId != null)
                    identity.Claims.Add(new Claim("onPremisesSecurityIdentifier", user.OnPremId));
                if (user?.GroupIds != null)
                    identity.Claims.AddRange(user?.GroupIds.Select(g =>
                        new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid", g)));
            }
        }
        catch (Exception ex)
        {
            logger.Info($"Azure auth: Failed to build claims. User:{identity.Username} Error: {ex.Message}");
        }
    }

    private async Task<AzureUser> GetUserAsync(IGraphClient client, string userName)
    {
        try
        {
            // /me is tried first. An exception or a null result falls through to the /users
            // search.
            var me = await client.GetEntityAsync<GraphObject>("/me");
            var user = await GetUserPropsAsync(client, me);

            if (user != null)
                return user;
        }
        catch (Exception ex)
        {
            logger.Info("Azure auth: Failed to retrieve user properties (me endpoint)", ex);
        }

        try
        {
            var filter = $"userPrincipalName eq '{UriHelper.EscapeValue(userName)}'";
            // Only the first matching user is used.
            var possibleUser = (await client.GetEntitiesAsync<GraphObject>("/users", new FilterOption(filter)))
                ?.Values?.FirstOrDefault();
            if (possibleUser == null)
            {
                logger.Info($"Azure auth: Unable to find user '{userName}'");
                return null;
            }

            // Group ids are still read from /me/transitiveMemberOf, that is, for the account the
            // client is signed in as.
            var user = await GetUserPropsAsync(client, possibleUser);

            return user;
        }
        catch (Exception ex)
        {
            logger.Info("Azure auth: Failed to retrieve user properties (users endpoint)", ex);
        }

        return null;
    }

    private async Task<AzureUser> GetUserPropsAsync(IGraphClient client, GraphObject user)
    {
        try
        {
            // A null user yields null. Any exception, including one from group paging, also yields
            // null.
            if (user != null)
                return new AzureUser
                {
                    Name = user.Get<string>("userPrincipalName"),
                    Id = user.Get<string>("id"),
                    OnPremId = user.Get<string>("onPremisesSecurityIdentifier"),
                    GroupIds = await GetTransitiveMembershipAsync(client)
                };
        }
        catch (Exception ex)
        {
            logger.Info("Failed to retrieve Azure user properties", ex);
        }

        return null;
    }

    /// <summary>
    /// Ids of the groups the signed-in user belongs to, directly or through nested groups,
    /// read page by page from the me/transitiveMemberOf collection.
    /// </summary>
    private async Task<string[]> GetTransitiveMembershipAsync(IGraphClient client)
    {
        var result = new List<string>();
        // Only the id property is selected to keep each page small.
        var page = await client.GetEntitiesAsync<GraphObject>("/me/transitiveMemberOf", new[] { new SelectOption("id") });
        while (page != null)
        {
            // A page with null Values adds nothing, so paging continues.
            result.AddRange(page.Values?.Select(g => g.Get<string>("id")) ?? Enumerable.Empty<string>());
            // Follows each absolute ODataNextLink until it is empty. Three pages mean one initial
            // call plus two follow-up calls.
            page = string.IsNullOrEmpty(page.ODataNextLink)
                ? null
                : await client.GetEntitiesAbsoluteAsync<GraphObject>(page.ODataNextLink);
        }

        return result.ToArray();
    }
}
