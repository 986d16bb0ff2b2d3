/*
 * OWIN entry point run by WebApp.Start: it maps the OData route, installs bearer-token
 * authentication, then adds Web API.
 */
using Cyverex.Api.Core.Contracts.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using Owin;
using System.Web.Http.Dependencies;
using System.Web.Http;

namespace Cyverex.Api.Graph
{
    internal sealed class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            GraphApiConfig.Register(config);

            // Registered before UseWebApi so that tokens, unprotected with the access token
            // protector, set the caller's identity before controllers run.
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                AccessTokenFormat = new TicketDataFormat(DataProtectors.GetAccessTokenProtector())
            });

            app.UseWebApi(config);

            config.EnsureInitialized();
        }
    }
}
