/*
 * Detects the out-of-band "classic" client, either from an authorization request's redirect URI or
 * from a return URL's redirect_uri query parameter.
 */
using IdentityServer4.Models;

using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Authentication.Extensions;

public static class IsClassicClientExtensions
{
    private const string ClassicClientUrl = "urn:ietf:wg:oauth:2.0:oob";

    public static bool IsClassicAppClient(this AuthorizationRequest request)
    {
        return request?.RedirectUri == ClassicClientUrl;
    }

    public static bool IsClassicAppClient(this string returnUrl)
    {
        // Repeated redirect_uri values are joined into one comma-separated string, which then
        // never matches.
        return GetQueryString(returnUrl).TryGetValue("redirect_uri", out StringValues uri) && uri.ToString() == ClassicClientUrl;
    }

    public static Dictionary<string, StringValues> GetQueryString(this string url)
    {
        if (url == null || !url.Contains('?'))
        {
            return new Dictionary<string, StringValues>();
        }

        // Only text after the first '?' is parsed, for example "/a?redirect_uri=x" becomes
        // "redirect_uri=x".
        return QueryHelpers.ParseQuery(url[(url.IndexOf('?') + 1)..]);
    }
}
