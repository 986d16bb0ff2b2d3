/*
 * Rejects a request with a 400 and a plain-text message when any header other than Authorization
 * has a value matching validationRegex; otherwise it passes the request on. The first matching
 * value is logged with its header name and ends the check.
 */
using Cyverex.ServiceManager.Resources;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Http
{
    public class HeaderValidationMiddleware
    {
        private readonly RequestDelegate next;
        private readonly ILogger<HeaderValidationMiddleware> logger;

        /// <summary>
        /// Matches "and" or "or" as whole words in any case, or two or more hyphens with no word
        /// character on either side. For example, "a or b" and "1 -- x" match, but "a--b" does not.
        /// </summary>
        private readonly Regex validationRegex = new Regex(@"\b(and|or)\b|\B[-]{2,}\B",
                                                     RegexOptions.IgnoreCase |
                                                     RegexOptions.Multiline |
                                                     RegexOptions.Compiled);

        public HeaderValidationMiddleware(RequestDelegate next, ILogger<HeaderValidationMiddleware> logger)
        {
            this.next = next;
            this.logger = logger;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            var headers = httpContext.Request.Headers;

            foreach (var header in headers.Where(h => !h.Key.Equals(HeaderNames.Authorization, StringComparison.OrdinalIgnoreCase)))
            {
                var headerMatchValue = header.Value.FirstOrDefault(v => validationRegex.IsMatch(v));

                if (headerMatchValue != null)
                {
                    var message = string.Format(Messages.SecurityErrors_SQLInjectionInHeader, header.Key);
                    logger.LogWarning(message + " Header value: " + headerMatchValue);

                    httpContext.Response.StatusCode = 400;
                    await httpContext.Response.WriteAsync(message);

                    // Returning without calling next ends the pipeline here.
                    return;
                }
            }

            await next.Invoke(httpContext);
        }
    }
}
