/*
 * Builds an OAuth 2.0 authorize URL that asks a tenant's admin for consent on Microsoft's login
 * endpoint. The constructor keeps the configured application options and caches a redirect_uri
 * found in its consent parameters. GetConsentUrl copies those parameters, packs the caller's
 * return URL into a state value, and passes everything to BuildUrl. BuildUrl adds a default value
 * only for each key the configuration left unset. It then builds the scope from the explicit
 * permissions or, failing that, from the configured required scopes, optionally narrowed to one
 * resource, and appends it all as a query string.
 */
using EnsureThat;
using Cyverex.ServiceManager.Office365.Contracts;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text;

namespace Cyverex.ServiceManager.Office365;

internal sealed class AuthenticationUrl : IAuthenticationUrl
{
    private readonly ManagementApplication application;

    private const string defaultUriTemplate =
        "https://login.microsoftonline.com/{0}/oauth2/v2.0/authorize";

    private const string defaultRedirectUri =
        "https://www.daltator.com/daltatoradminconsentredirect/";

    /// <summary>
    /// Maps app id GUIDs to resource base URLs. It is read by the resource filter in BuildUrl,
    /// where permissions whose app id is not listed here are dropped whenever a resource is given.
    /// </summary>
    private readonly Dictionary<Guid, string> someKnownApps = new Dictionary<Guid, string>
        {
            { new Guid("00000003-0000-0000-c000-000000000000"), "https://graph.microsoft.com" },
            { new Guid("00000002-0000-0000-c000-000000000000"), "https://graph.windows.net" },
            { new Guid("00000002-0000-0ff1-ce00-000000000000"), "https://outlook.office.com" },
            { new Guid("00000004-0000-0ff1-ce00-000000000000"), "https://api.skypeforbusiness.com" },
            { new Guid("00000005-0000-0ff1-ce00-000000000000"), "https://api.yammer.com" },
            { new Guid("2d4d3d8e-2be3-4bef-9f87-7875a61c29de"), "https://onenote.com" },
            { new Guid("797f4846-ba00-4fd7-ba43-dac1f8f63013"), "https://management.azure.com" },
            { new Guid("c5393580-f805-4401-95e8-94b7a6ef2fc2"), "https://manage.office.com" },
            { new Guid("cc15fd57-2c6c-4117-a88c-83b1d56b4bbe"), "https://api.spaces.skype.com" },
            { new Guid("cfa8b339-82a2-471a-a3c9-0fc0be7a4093"), "https://vault.azure.net" },
        };

    public AuthenticationUrl(IOptions<ManagementApplication> applicationOptions)
    {
        EnsureArg.IsNotNull(applicationOptions, nameof(applicationOptions));

        application = applicationOptions.Value;
        // The key match ignores case, so "Redirect_URI" in the configuration is found. With no
        // such key, RedirectUri stays null.
        RedirectUri = application?.ConsentUriParameters?
            .FirstOrDefault(c => StringComparer.OrdinalIgnoreCase.Equals(c.Key, "redirect_uri")).Value;
    }

    public string GetConsentUrl(string tenantName,
        string account,
        string redirectUrl,
        appPermission[] permissions,
        string resource = null)
    {
        // The copy keeps BuildUrl's additions out of the dictionary held in the shared options.
        var query = application.ConsentUriParameters == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(application.ConsentUriParameters);

        // A null redirectUrl falls back to the default redirect. Either way the URL travels
        // base64-encoded in state, not as the OAuth redirect_uri.
        return BuildUrl(tenantName,
            account,
            EncodeUriToState(redirectUrl == null ? defaultRedirectUri : redirectUrl),
            "consent",
            permissions,
            query,
            resource);
    }

    private string BuildScope(appPermission[] permissions)
    {
        // Each permission becomes one scope token, joined by single spaces, e.g. appId "x" with
        // names "A" and "B" gives "x/A x/B".
        return string.Join(' ', permissions.Select(item => TranslatePermission(item)));
    }

    public string RedirectUri { get; private set; }

    private string BuildUrl(string tenantName,
        string account,
        string state,
        string prompt,
        appPermission[] permissions,
        Dictionary<string, string> query,
        string resource)
    {
        // The tenant name fills the {0} placeholder of the configured template or the default one.
        var requestUri = string.Format(application.ConsentUriTemplate ?? defaultUriTemplate, tenantName);

        // Values from configuration win: each default below is written only when its key is
        // absent.
        if (!query.ContainsKey("client_id"))
        {
            query["client_id"] = application.AppId;
        }

        if (!query.ContainsKey("response_type"))
        {
            query["response_type"] = "code";
        }

        if (!query.ContainsKey("redirect_uri"))
        {
            query["redirect_uri"] = RedirectUri;
        }

        if (!query.ContainsKey("prompt")
            && !string.IsNullOrWhiteSpace(prompt))
        {
            query["prompt"] = prompt;
        }

        if (!query.ContainsKey("login_hint") && !string.IsNullOrEmpty(account))
        {
            query["login_hint"] = account;
        }

        if (!query.ContainsKey("state")
            && !string.IsNullOrWhiteSpace(state))
        {
            query["state"] = state;
        }

        // Explicit permissions take precedence over configured ones. With a resource set, a
        // permission survives only if its appId parses as a GUID listed in someKnownApps whose URL
        // equals the resource exactly, so a trailing slash makes it fail. If every permission is
        // filtered out, scope is an empty string.
        if (permissions != null && permissions.Any())
        {
            query["scope"] = BuildScope(permissions
                .Where(permission => string.IsNullOrEmpty(resource) ||
                                     Guid.TryParse(permission.appId, out var appGuid) &&
                                     someKnownApps.TryGetValue(appGuid, out var resourceUri) &&
                                     resourceUri == resource).ToArray());
        }
        else if (application.RequiredScopePermissions?.Any() == true)
        {
            // Flattens the map of app id to permission names into one appPermission per name.
            permissions = application.RequiredScopePermissions
                .SelectMany(app => app.Value.Select(perm => new appPermission
                {
                    appId = app.Key,
                    name = perm
                }))
                .Where(permission => string.IsNullOrEmpty(resource) ||
                                     Guid.TryParse(permission.appId, out var appGuid) &&
                                     someKnownApps.TryGetValue(appGuid, out var resourceUri) &&
                                     resourceUri == resource).ToArray();

            query["scope"] = BuildScope(permissions);
        }

        // When neither branch ran, the URL carries no scope parameter at all.
        return QueryHelpers.AddQueryString(requestUri, query);
    }

    private string TranslatePermission(appPermission permission)
    {
        if (Guid.TryParse(permission.appId, out var appGuid))
        {
            someKnownApps.TryGetValue(appGuid, out var resourceUri);
        }

        // The result is always "appId/name", whatever the lookup above finds.
        return string.Join("/", permission.appId, permission.name);
    }

    private static string EncodeUriToState(string url)
    {
        // The URL is turned into UTF-8 bytes, then base64, then made safe for a query string.
        return UrlEncodeBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(url)));
    }

    /// <summary>
    /// The swap can be undone because '.', '_' and '-' never occur in standard base64, e.g. "ab+/="
    /// becomes "ab._-".
    /// </summary>
    private static string UrlEncodeBase64(string base64Input)
    {
        //Replacing the '+' with '.'
        //Replacing the '/' with '_'
        //Replacing the '=' with '-'
        return base64Input
            .Replace('+', '.')
            .Replace('/', '_')
            .Replace('=', '-');
    }
}
