/*
 * Hooks into JWT bearer authentication. It logs failures, challenges and forbidden responses with
 * the trace id and account id, and it tags failed or forbidden responses with an auth-method
 * header when office365 is an allowed scheme. It also takes tokens from the query string for hub
 * requests and from a "token" cookie for OData stream requests. After a token validates, the user
 * provisioning service checks the principal's account, and any exception it throws fails
 * authentication.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authorization.Contracts;
using log4net;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Authorization.Identity
{
    internal sealed class BearerAuthEvents : JwtBearerEvents
    {
        private readonly ILog logger;
        private readonly AuthenticationSettings authenticationSettings;
        private readonly IUserProvisionService userProvisionService;

        public BearerAuthEvents(ILog logger, AuthenticationSettings authenticationSettings, IUserProvisionService userProvisionService)
        {
            this.logger = logger;
            this.authenticationSettings = authenticationSettings;
            this.userProvisionService = userProvisionService;
        }

        public override Task AuthenticationFailed(AuthenticationFailedContext context)
        {
            // Principal may be null here, in which case the account id logs as empty.
            logger.Warn($"Bearer: authentication failed. RID: {context.HttpContext.TraceIdentifier} AID: {context.Principal?.GetAccountId()} Path: {context.HttpContext.Request.Path}", context.Exception);

            AddAuthModeToResponse(context.Response, authenticationSettings);

            return Task.CompletedTask;
        }

        public override Task Challenge(JwtBearerChallengeContext context)
        {
            logger.Debug($"Bearer: challenge. RID: {context.HttpContext.TraceIdentifier} Path: {context.HttpContext.Request.Path}");

            return Task.CompletedTask;
        }

        public override Task Forbidden(ForbiddenContext context)
        {
            logger.Warn($"Bearer: forbidden. RID: {context.HttpContext.TraceIdentifier} AID: {context.Principal?.GetAccountId()} Path: {context.HttpContext.Request.Path}");

            AddAuthModeToResponse(context.Response, authenticationSettings);

            return Task.CompletedTask;
        }

        public override Task MessageReceived(MessageReceivedContext context)
        {
            var accessToken = context.Request.Query["access_token"];

            // Check to see if a SignalR hub connection is making the request.
            var path = context.HttpContext.Request.Path;
            var eventPath = "/hubs";
            if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments(eventPath))
            {
                context.Token = accessToken;
            }

            // Check for token on the cookie for OData stream requests
            var tokenCookie = context.Request.Cookies["token"];
            // The cookie is checked after the hub query token, so on a stream request carrying
            // both, the cookie token wins.
            if (!string.IsNullOrEmpty(tokenCookie))
            {
                // ODataFeature().Path is null on non-OData routes; the null-conditional chain with
                // "== true" treats that as not a stream.
                if (context.Request.ODataFeature().Path?.EdmType?.IsStream() == true)
                {
                    context.Token = tokenCookie;
                }
            }

            return Task.CompletedTask;
        }

        public override async Task TokenValidated(TokenValidatedContext context)
        {
            try
            {
                // Every exception from the account check, of any type, becomes an authentication
                // failure; only its message is logged, and the exception itself is passed to Fail.
                await userProvisionService.ValidatePrincipalAccountAsync(context.Principal);
            }
            catch (Exception e)
            {
                logger.Warn("Bearer: failing token validation: " + e.Message);
                context.Fail(e);
            }
        }

        private static void AddAuthModeToResponse(HttpResponse response, AuthenticationSettings authenticationSettings)
        {
            // A null scheme list yields null from "?.Any", which is not true, so no header is
            // added.
            if (authenticationSettings.AllowedAuthenticationSchemes?.Any(o => o == "office365") == true)
            {
                response.Headers["Cyverex-AuthMethod"] = "office365";
            }
        }
    }
}
