/*
 * Base controller for the OData API that adds helpers for the current caller, a 204 result and
 * model-state checking. AuthInfo walks from the request's OWIN context to its authenticated
 * principal and converts that principal. It returns null at the first step that is missing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Cyverex.Api.Graph.Contracts.Results;
using Microsoft.AspNet.OData;
using Cyverex.Api.Core.Contracts.Extensions;
using Microsoft.Owin.Security;

namespace Cyverex.Api.Graph.Contracts.Controllers
{
    /// <summary>
    /// Graph API baseclass for Controllers.
    /// </summary>
    public abstract class GraphApiController : ODataController
    {
        protected Core.Contracts.Security.AuthenticationInfo AuthInfo
        {
            get
            {
                var ctx = Request.GetOwinContext();
                if (ctx == null) 
                    return null;

                var auth = ctx.Authentication;
                if (auth == null) 
                    return null;

                var principal = auth.User;
                if (principal == null) 
                    return null;

                return principal.ToAuthenticationInfo();
            }
        }

        protected NoContentResult NoContent() 
        {
            return new NoContentResult(this);
        }

        /// <summary>
        /// Does nothing when ModelState is valid. Otherwise it collects every error message, each
        /// on a new line, and uses the exception's message when an error's text is blank.
        /// </summary>
        protected virtual void EnsureParametersAreValid() 
        {
            if (ModelState.IsValid) 
                return;

            var sb = new StringBuilder();
            foreach (var keyValuePair in ModelState)
            {
                if (keyValuePair.Value.Errors.Count == 0) 
                    continue;

                foreach (var modelError in keyValuePair.Value.Errors) 
                {
                    var errorMessage = string.IsNullOrWhiteSpace(modelError.ErrorMessage)
                        ? modelError.Exception.Message
                        : modelError.ErrorMessage;

                    sb.Append(Environment.NewLine + errorMessage);
                }
            }

            // All collected errors go into one general Exception, with the message built from the
            // InvalidRequestParameters format.
            throw new Exception(string.Format(ErrorStrings.InvalidRequestParameters, sb.ToString()));
        }
    }
}
