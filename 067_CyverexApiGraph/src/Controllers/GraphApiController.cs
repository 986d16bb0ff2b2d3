/*
 * A shared base for the OData Graph controllers that turns the OWIN-authenticated principal of the
 * current request into an AuthenticationInfo.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Cyverex.Api.Core.Security;
using Microsoft.Owin.Security;
using ClaimsPrincipalExtensions = Cyverex.Api.Core.Security.ClaimsPrincipalExtensions;

namespace Cyverex.Api.Graph.Controllers
{
    /// <summary>
    /// Represents a base class for Graph API controller.
    /// </summary>
    public abstract class GraphApiController : ODataController
    {
        #region Protected Properties

        /// <summary>
        /// Returns the authentication info of the current authenticated user.
        /// </summary>
        protected AuthenticationInfo AuthInfo
        {
            // Rebuilt on each access. It yields null when the OWIN context, its authentication
            // manager or its user is absent, and callers pass that null on to CommunicationManager
            // as is.
            get
            {
                var context = Request.GetOwinContext();
                if (context == null)
                    return null;

                var authMgr = context.Authentication;
                if (authMgr == null)
                    return null;

                var principal = authMgr.User;
                if (principal == null)
                    return null;

                return principal.ToAuthenticationInfo();
            }
        }

        #endregion
    }
}
