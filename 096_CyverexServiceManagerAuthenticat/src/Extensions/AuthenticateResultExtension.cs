/*
 * Turns an Azure AD sign-in result into an Identity. The user's object id and preferred username
 * come from the principal's claims, and the access token and its expiry come from the
 * authentication properties. BuildAuthToken then wraps that Identity's token for the Office 365
 * connector, passing on the expiry string set here.
 */
using Cyverex.ServiceManager.Authentication.Contracts.Models;

using Microsoft.AspNetCore.Authentication;

using Office365Connector = Cyverex.ServiceManager.Office365.Contracts;

using System;
using System.Security.Claims;

namespace Cyverex.ServiceManager.Authentication.Extensions;

internal static class AuthenticateResultExtension
{
    private const string UsernameClaimName = "preferred_username";
    private const string UserIdClaimName = "http://schemas.microsoft.com/identity/claims/objectidentifier";
    private const string IdTokenItemName = ".Token.id_token";
    private const string AccessTokenItemName = ".Token.access_token";
    private const string AccessTokenExpiresItemName = ".Token.expires_at";

    private static readonly DateTime epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Both claims may be absent, which leaves ExternalId and Username null. The externalId claim
    /// is then not added.
    /// </summary>
    internal static Identity AadIdentity(this AuthenticateResult authenticationResult)
    {
        var username = authenticationResult.Principal.FindFirst(UsernameClaimName);
        var userId = authenticationResult.Principal.FindFirst(UserIdClaimName);

        var identity = new Identity
        {
            ExternalId = userId?.Value,
            Username = username?.Value,
            IdentitySource = IdentitySource.Azure,
        };

        if (identity.ExternalId != null)
        {
            identity.Claims.Add(new Claim("externalId", identity.ExternalId));
        }

        // Checking ContainsKey before indexing avoids a KeyNotFoundException when no tokens were
        // stored with the ticket.
        if (authenticationResult.Properties.Items.ContainsKey(AccessTokenItemName))
        {
            identity.ExternalToken = authenticationResult.Properties.Items[AccessTokenItemName];
        }

        if (authenticationResult.Properties.Items.ContainsKey(AccessTokenExpiresItemName))
        {
            // The expiry is kept as a string of Unix seconds, so an unparsable value is stored as
            // the text of long.MinValue.
            identity.ExternalTokenExpiration = GetExpiresOn(authenticationResult.Properties.Items[AccessTokenExpiresItemName]).ToString();
        }

        return identity;
    }

    /// <summary>
    /// Returns whole seconds since the Unix epoch, truncated; for example, 1970-01-01T00:01:30Z
    /// gives 90. A null or unparsable value gives long.MinValue. A string without an offset is read
    /// as local time before the conversion to UTC.
    /// </summary>
    private static long GetExpiresOn(string expiresAt)
    {
        if (expiresAt == null)
        {
            return long.MinValue;
        }

        if (!DateTime.TryParse(expiresAt, out var expiresAtDateTime))
        {
            return long.MinValue;
        }

        return (long)(expiresAtDateTime.ToUniversalTime() - epoch).TotalSeconds;
    }

    internal static Office365Connector.Models.AuthToken BuildAuthToken(this Identity identity)
    {
        // Without an access token there is nothing to hand on, so the caller gets null.
        if (identity.ExternalToken == null)
        {
            return null;
        }

        return new Office365Connector.Models.AuthToken
        {
            AccessToken = identity.ExternalToken,
            ExpiresOn = identity.ExternalTokenExpiration
        };
    }
}
