/*
 * Authenticates a Windows username and password. It first tries a direct Windows logon through
 * WindowsAccount. If that throws for any reason, it looks the user up in the directory and asks
 * the request service to run a login action on that directory object. Both paths build an Identity
 * whose ExternalId is the user's SID and add an "externalId" claim. Only the direct path can set
 * BypassCheck, according to membership of the builtin Administrators group. Every failure is
 * logged and returns null instead of throwing.
 */
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authentication.Helpers;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Authentication.LoginProvider;

internal sealed class WindowsLoginProvider : BaseLoginProvider
{
    /// <summary>
    /// SID of the builtin Administrators group, used to decide BypassCheck.
    /// </summary>
    private static readonly SecurityIdentifier admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private readonly ILog logger;
    private readonly IPrincipalLookupService principalLookupService;
    private readonly IRequestService requestService;

    public WindowsLoginProvider(
        ILog logger,
        IPrincipalLookupService principalLookupService,
        IRequestService requestService)
        : base(logger, IdentitySource.Windows)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.principalLookupService = principalLookupService;
    }

    public override Task<Identity> TryLoginAsync(string username, string password)
    {
        return TryWindowsLoginAsync(username, password);
    }

    private async Task<Identity> TryWindowsLoginAsync(string username, string password)
    {
        try
        {
            var windowsAccount = new WindowsAccount(username, password);

            var id = windowsAccount.Logon();

            var userId = id.User.ToString();

            var principal = new WindowsPrincipal(id);

            // Administrators are marked as bypassing checks; other users get false.
            var isApproved = principal.IsInRole(admins);

            logger.Info($"User {username} has logged in. Id:{userId} Admin: {isApproved} Name: {id.Name}");

            // When the name carries an authority part, the bare name becomes AlternateName;
            // otherwise AlternateName stays null.
            var (authority, name) = username.SplitNetbiosName();

            var identity = new Identity
            {
                Username = username,
                AlternateName = authority is not null ? name : null,
                ExternalId = userId,
                IdentitySource = IdentitySource,
                SystemId = id.User?.AccountDomainSid?.ToString(),
                BypassCheck = isApproved
            };

            identity.Claims.Add(new Claim("externalId", userId));
            // The Windows token's own claims, such as group SIDs, are carried into the identity.
            identity.Claims.AddRange(id.Claims);

            return identity;
        }
        catch (Exception ex)
        {
            logger.Info("Failed to perform Windows login. User:" + username + " Error: " + ex.Message);
            // Every exception, including a plain wrong password, falls through to the directory
            // login, so one failed attempt is tried twice and logged twice.
            return await TryLdapLoginAsync(username, password);
        }
    }

    private async Task<Identity> TryLdapLoginAsync(string username, string password)
    {
        try
        {
            // Resolve principal
            var lookupResponse = await principalLookupService.LookupWindowsUserAsync(username);

            // A missing entity or object path means the user is unknown, and null is returned
            // without trying the password.
            var path = lookupResponse.Entity?.GetObjectPath();
            if (path is null)
            {
                logger.Info("AD user was not found " + username);

                return null;
            }

            var requestParameters = new Dictionary<string, object>()
            {
                { "password", password }
            };

            // The login action runs synchronously against the user's graph path, and any result
            // that is not a userLoginResponse becomes null through the "as" cast.
            var user = await requestService.ExecuteActionAsync(GraphPath.Build(path, "cyverex.graph.loginUser"), requestParameters, ExecutionFlow.Sync) as userLoginResponse;

            if (user is null)
            {
                logger.Info("AD user login failed: " + username);
                return null;
            }

            logger.Info($"AD user {username} has logged in. Id: {user.userSid} Name: {user.userPrincipalName ?? user.userName}");

            // A malformed SID string makes this constructor throw; the catch below then returns
            // null.
            var sid = new SecurityIdentifier(user.userSid);
            var identity = new Identity
            {
                Username = username,
                AlternateName = username.Is(user.userPrincipalName) ? null : user.userPrincipalName,
                ExternalId = user.userSid,
                IdentitySource = IdentitySource,
                SystemId = sid.AccountDomainSid?.ToString(),
                BypassCheck = false,
            };

            identity.Claims.Add(new Claim("externalId", user.userSid));

            // Group SIDs are added as groupsid claims only when the response lists at least one.
            if (user.groupSids?.Any() == true)
            {
                identity.Claims.AddRange(user.groupSids.Select(gsid => new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid", gsid)));
            }
            return identity;
        }
        catch (Exception ex)
        {
            // Lookup, request and parsing errors all end here as a logged failure with a null
            // identity.
            logger.Info("Failed to perform ldap login. User:" + username + " Error: " + ex.Message);
            return null;
        }
    }
}
