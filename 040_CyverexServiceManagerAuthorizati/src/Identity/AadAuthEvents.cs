/*
 * Customizes the OpenID Connect sign-in flow by overriding its event hooks. It logs progress and
 * replaces the redirect URI in both the authorize request and the code exchange with the
 * configured RedirectSvc address. It also accepts a query-string token on hub paths and writes the
 * redirect to the identity provider itself. The outgoing state is the original redirect URI, with
 * the protected state appended, encoded as URL-safe Base64. On remote failure, the "returnUrl"
 * stored in the authentication properties decides between a single-page "#/loginerror" route and
 * the classic account error or login page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Net.Http.Headers;

namespace Cyverex.ServiceManager.Authorization.Identity
{
    internal sealed class AadAuthEvents : OpenIdConnectEvents
    {
        private readonly ILog logger;
        private readonly AuthenticationSettings authenticationSettings;

        public AadAuthEvents(AuthenticationSettings authenticationSettings, ILog logger)
        {
            this.authenticationSettings = authenticationSettings;
            this.logger = logger;
        }


        public override Task AccessDenied(AccessDeniedContext context)
        {
            logger.Info($"AAD auth: access denied. Path: {context.AccessDeniedPath}");

            return Task.CompletedTask;
        }

        public override Task AuthorizationCodeReceived(AuthorizationCodeReceivedContext context)
        {
            logger.Info("AAD auth: code received.");

            // The code exchange must send the same redirect_uri as the authorize request, which is
            // set to RedirectSvc further down. OAuth token endpoints reject a code redeemed with a
            // different redirect URI.
            context.TokenEndpointRequest.RedirectUri = this.authenticationSettings.RedirectSvc;
            return Task.CompletedTask;
        }

        public override Task MessageReceived(MessageReceivedContext context)
        {
            var accessToken = context.Request.Query["access_token"];

            // Check to see if a SignalR hub connection is making the request.
            var path = context.HttpContext.Request.Path;
            var eventPath = "/hubs";
            // StartsWithSegments matches whole segments only, so "/hubs/chat" qualifies but
            // "/hubsx" does not. Other paths keep the default header-based token lookup.
            if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments(eventPath))
            {
                context.Token = accessToken;
            }

            return Task.CompletedTask;
        }

        public override async Task RedirectToIdentityProvider(RedirectContext context)
        {
            var properties = context.Properties;
            var message = context.ProtocolMessage;
            var options = context.Options;

            if (!string.IsNullOrEmpty(message.State))
            {
                // The caller's own state is kept inside the property bag so that it survives once
                // message.State is overwritten below.
                properties.Items[OpenIdConnectDefaults.UserstatePropertiesKey] = message.State;
            }

            // Add, not the indexer, so a property bag that already holds this key throws instead
            // of being silently overwritten.
            properties.Items.Add(OpenIdConnectDefaults.RedirectUriForCodePropertiesKey, message.RedirectUri);

            // The whole property bag, including the original redirect URI, becomes one opaque
            // protected string.
            message.State = options.StateDataFormat.Protect(properties);

            if (string.IsNullOrEmpty(message.IssuerAddress))
            {
                logger.Warn("AAD auth: missing issuer address.");

                throw new InvalidOperationException("Cannot redirect to the authorization endpoint, the configuration may be missing or invalid.");
            }


            var initialUri = new Dictionary<string, string>()
            {
                { OpenIdConnectParameterNames.State, message.State }
            };
            var tempUri = QueryHelpers.AddQueryString(message.RedirectUri, initialUri);
            context.ProtocolMessage.State = EncodeUriToState(tempUri);
            // From here on, the identity provider sees only RedirectSvc as the redirect URI; the
            // original callback address travels solely inside the encoded state.
            context.ProtocolMessage.RedirectUri = authenticationSettings.RedirectSvc;
            // Null when no login_hint can be read from the stored return URL.
            context.ProtocolMessage.LoginHint = GetLoginHintFromOriginalRequest(context);

            // Only these two redirect behaviours write a response; any other value leaves the
            // response and HandleResponse untouched.
            switch (options.AuthenticationMethod)
            {
                case OpenIdConnectRedirectBehavior.RedirectGet:
                {
                    // message is the same object as context.ProtocolMessage, so the URL already
                    // carries the encoded state, RedirectSvc and login hint set above.
                    var redirectUri = message.CreateAuthenticationRequestUrl();

                    var isUrlValid = Uri.IsWellFormedUriString(redirectUri, UriKind.Absolute);

                    logger.Info($"AAD auth: redirecting to identity provider. Method: {options.AuthenticationMethod} Uri: {redirectUri}");

                    context.Response.Redirect(redirectUri);
                    // HandleResponse stops the handler from issuing its own redirect after this
                    // event returns.
                    context.HandleResponse();

                    return;
                }

                case OpenIdConnectRedirectBehavior.FormPost:
                {
                    logger.Info($"AAD auth: redirecting to identity provider. Method: {options.AuthenticationMethod}");

                    // BuildFormPost yields an HTML page whose form posts the message parameters to
                    // the issuer address.
                    var content = message.BuildFormPost();

                    var buffer = Encoding.UTF8.GetBytes(content);

                    // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                    // content is measured correctly.
                    context.Response.ContentLength = buffer.Length;
                    context.Response.ContentType = "text/html;charset=UTF-8";

                    // Emit Cache-Control=no-cache to prevent client caching.
                    context.Response.Headers[HeaderNames.CacheControl] = "no-cache";
                    context.Response.Headers[HeaderNames.Pragma] = "no-cache";
                    context.Response.Headers[HeaderNames.Expires] = "Thu, 01 Jan 1970 00:00:00 GMT";

                    await context.Response.Body.WriteAsync(buffer, 0, buffer.Length);

                    context.HandleResponse();
                    break;
                }
            }
        }

        public override Task TokenResponseReceived(TokenResponseReceivedContext context)
        {
            return Task.CompletedTask;
        }

        public override Task TokenValidated(TokenValidatedContext context)
        {
            logger.Info("AAD auth: token validated.");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds "&lt;PathBase&gt;/#/loginerror", followed by a query in the fragment unless the
        /// user denied or cancelled. For example, PathBase "/app" with error "invalid_request" and
        /// no subcode gives "/app/#/loginerror/?message=&lt;text&gt;"; if dict ends up empty, the
        /// result is "/app/#/loginerror/".
        /// </summary>
        private string CreateRedirectUrl(RemoteFailureContext context)
        {
            // A null base path becomes "/", and an empty one becomes "/" through the check below,
            // so the result always ends in a slash.
            string redirectUrl = context.Request.PathBase.Value ?? "/";
            if (!redirectUrl.EndsWith("/"))
            {
                redirectUrl += "/";
            }

            context.Request.Query.TryGetValue("error", out var error);
            context.Request.Query.TryGetValue("error_subcode", out var errorSubCode);
            context.Request.Query.TryGetValue("error_description", out var errorDescription);

            var dict = new Dictionary<string, string>();
            var errorCode = error.FirstOrDefault();
            var subCode = errorSubCode.FirstOrDefault();
            var errorDetails = errorDescription.FirstOrDefault();

            redirectUrl += "#/loginerror";
            // Either error "access_denied" or subcode "cancel" skips the message entirely, so a
            // user who backed out gets a bare error route.
            if (errorCode != "access_denied" && subCode != "cancel")
            {
                // consent_required maps to a localized resource text; any other error is turned
                // into a message from the provider's error_description by MsalError.
                errorCode = errorCode == "consent_required"
                    ? Errors.Office_UserDeclinedConsent
                    : new MsalError { ErrorDescription = errorDetails }.GetErrorMessage();

                if (!string.IsNullOrWhiteSpace(errorCode))
                {
                    dict["message"] = errorCode;
                }

                if (!string.IsNullOrWhiteSpace(subCode))
                {
                    dict["error_subcode"] = subCode;
                }

                redirectUrl += QueryHelpers.AddQueryString("/", dict);
            }

            return redirectUrl;
        }

        /// <summary>
        /// Returns "&lt;base&gt;/account/error?returnUrl=…&amp;message=Access is
        /// denied&amp;description=…", or "&lt;base&gt;/account/login?returnUrl=…" when the user
        /// denied or cancelled. AddQueryString URL-encodes every value.
        /// </summary>
        private string CreateRedirectUrlForClassicClient(RemoteFailureContext context, string returnUrl)
        {
            string redirectUrl = context.Request.PathBase.Value ?? "/";
            if (!redirectUrl.EndsWith("/"))
            {
                redirectUrl += "/";
            }

            context.Request.Query.TryGetValue("error", out var error);
            context.Request.Query.TryGetValue("error_subcode", out var errorSubCode);
            context.Request.Query.TryGetValue("error_description", out var errorDescription);

            var errorCode = error.FirstOrDefault();
            var subCode = errorSubCode.FirstOrDefault();
            var errorDetails = errorDescription.FirstOrDefault();

            var dict = new Dictionary<string, string>();
            dict.Add("returnUrl", returnUrl);

            if (errorCode != "access_denied" && subCode != "cancel")
            {
                var message = "Access is denied";
                var description = errorCode == "consent_required"
                    ? Errors.Office_UserDeclinedConsent
                    : new MsalError { ErrorDescription = errorDetails }.GetErrorMessage();

                dict["message"] = message;
                dict["description"] = description;
                redirectUrl += "account/error";
            }
            else
            {
                redirectUrl += "account/login";
            }

            return QueryHelpers.AddQueryString(redirectUrl, dict);
        }

        /// <summary>
        /// A classic client is recognised by redirect_uri being exactly the out-of-band URN. For
        /// example, "/connect/authorize?client_id=x&amp;redirect_uri=urn:ietf:wg:oauth:2.0:oob"
        /// gives true; null or a URL without "?" gives false.
        /// </summary>
        private bool IsClassicAppClient(string url)
        {
            if (url == null || !url.Contains('?'))
            {
                return false;
            }

            // ParseQuery URL-decodes values, so an encoded URN still matches.
            var queryStrings = QueryHelpers.ParseQuery(url.Substring(url.IndexOf('?') + 1));
            if (queryStrings.TryGetValue("redirect_uri", out var redirectUrl) && redirectUrl.ToString() == "urn:ietf:wg:oauth:2.0:oob")
            {
                return true;
            }

            return false;
        }

        public override Task RemoteFailure(RemoteFailureContext context)
        {
            // returnUrl stays null when the key is absent, which IsClassicAppClient treats as a
            // non-classic client.
            context.Properties.Items.TryGetValue("returnUrl", out var returnUrl);

            var rURL = IsClassicAppClient(returnUrl)
                ? CreateRedirectUrlForClassicClient(context, returnUrl)
                : CreateRedirectUrl(context);

            logger.Warn("AAD auth: remote failure. Redirect: " + rURL, context.Failure);

            context.Response.Redirect(rURL);
            // HandleResponse replaces the default failure handling with this redirect.
            context.HandleResponse();

            return Task.CompletedTask;
        }

        private static string EncodeUriToState(string url)
        {
            return UrlEncodeBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(url)));
        }

        /// <summary>
        /// Swaps the Base64 characters '+', '/' and '=' for '.', '_' and '-' so the value needs no
        /// percent-encoding in a URL; "ab+/==" becomes "ab._--". Decoding must reverse exactly this
        /// mapping.
        /// </summary>
        private static string UrlEncodeBase64(string base64Input)
        {
            return base64Input.Replace('+', '.')
                              .Replace('/', '_')
                              .Replace('=', '-');
        }

        private static string GetLoginHintFromOriginalRequest(RedirectContext redirectContext)
        {
            try
            {
                if (!redirectContext.Properties.Items.TryGetValue("returnUrl", out var returnUrl))
                {
                    return null;
                }

                var queryIndex = returnUrl.IndexOf('?');
                // A null stored value already throws at IndexOf and is caught below, which also
                // yields null.
                if (string.IsNullOrWhiteSpace(returnUrl) || queryIndex == -1)
                {
                    return null;
                }

                // The substring keeps the leading "?", which HttpUtility.ParseQueryString skips;
                // Get returns null when login_hint is absent.
                var queryString = returnUrl.Substring(queryIndex);
                var login = System.Web.HttpUtility
                    .ParseQueryString(queryString)
                    .Get("login_hint");

                return login;
            }
            catch
            {
            }

            return null;
        }
    }
}
