/*
 * Adds one fixed Content-Security-Policy header to a response and returns that response, so calls
 * can be chained.
 */
using Microsoft.AspNetCore.Http;

namespace Cyverex.ServiceManager.UIScheme.Api
{
	public static class ResponseExtentions
	{
		private const string DefaultCSPPolicy = "default-src 'self'; img-src https: http: data:; child-src 'none'; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline' cdnjs.cloudflare.com; font-src 'self' data: res-1.cdn.office.net spoppe-b.azureedge.net; connect-src https: http: ws:; worker-src 'self'";

		private const string CspHeaderName = "Content-Security-Policy";
		public static HttpResponse AddCspHeaders(this HttpResponse response)
		{
			// This uses the header dictionary's Add, so calling it twice on the same response
			// throws instead of replacing the value.
			response.Headers.Add(CspHeaderName, DefaultCSPPolicy);
			return response;
		}
	}
}
