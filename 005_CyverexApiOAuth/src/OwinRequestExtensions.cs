/*
 * Reports whether a request's form body has auth_provider equal to office365, ignoring case. The
 * form is read by blocking on the async read, and a null form gives false.
 */
using Microsoft.Owin;
using System;

namespace Cyverex.Api.OAuth
{
    internal static class OwinRequestExtensions
    {
        public static bool IsO365Auth(this IOwinRequest request)
        {
            Graph.Common.ExceptionHelper.CheckArgumentNotNull(request, nameof(request));

            var form = request.ReadFormAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            if (form == null)
            {
                return false;
            }

            return string.Equals(form["auth_provider"], "office365", StringComparison.OrdinalIgnoreCase);
        }
    }
}
