/*
 * Extends the IdentityServer authorize response so that the redirect URI carries a client_info
 * parameter built from the signed-in subject. Before calling the base generator, the override
 * appends the URL-encoded value to the request's redirect URI, in the query string or the fragment
 * depending on response mode, so the base response is built from the extended URI.
 */
namespace Cyverex.ServiceManager.Authorization
{
    using System;
    using System.Security.Claims;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Authorization.Model;

    using IdentityServer4.ResponseHandling;
    using IdentityServer4.Services;
    using IdentityServer4.Stores;
    using IdentityServer4.Validation;

    using Microsoft.AspNetCore.Authentication;
    using Microsoft.Extensions.Logging;

    public class CustomAuthorizeResponseGenerator : AuthorizeResponseGenerator
    {
        public CustomAuthorizeResponseGenerator(
            ISystemClock clock,
            ITokenService tokenService,
            IKeyMaterialService keyMaterialService,
            IAuthorizationCodeStore authorizationCodeStore,
            ILogger<AuthorizeResponseGenerator> logger,
            IEventService events
            ) : base(
                clock,
                tokenService,
                keyMaterialService,
                authorizationCodeStore,
                logger,
                events)
        {
        }

        public override async Task<AuthorizeResponse> CreateResponseAsync(ValidatedAuthorizeRequest request)
        {
            // The parameter is built once for both branches, and request.RedirectUri is
            // overwritten in place, so the base call and anything that later reads the request see
            // the extended URI.
            var param = "client_info=" + UrlEncoder.Default.Encode(GetClientInfo(request.Subject));
            // Only an exact "query" mode uses the query string; every other mode, form_post
            // included, takes the fragment branch.
            if (request.ResponseMode == "query")
            {
                if (request.RedirectUri.Contains("?"))
                {
                    request.RedirectUri = request.RedirectUri + "&" + param;
                }
                else
                {
                    request.RedirectUri = request.RedirectUri + "?" + param;
                }
            }
            else
            {
                if (request.RedirectUri.Contains("#"))
                {
                    request.RedirectUri = request.RedirectUri + "&" + param + "&";
                }
                else
                {
                    request.RedirectUri = request.RedirectUri + "#" + param + "&";
                }
            }

            return await base.CreateResponseAsync(request);
        }

        /// <summary>
        /// Returns null when there is no subject. Otherwise uid is the "sub" claim, or a random
        /// 32-hex-digit GUID when that claim is absent, and utid is a fresh random GUID on every
        /// call.
        /// </summary>
        private static string GetClientInfo(ClaimsPrincipal principal)
        {
            if (principal != null)
            {
                var uid = principal.FindFirst("sub")?.Value ?? Guid.NewGuid().ToString("N");
                var utid = Guid.NewGuid().ToString("N");
                return ClientInfo.Build(uid, utid);
            }

            return null;
        }
    }
}
