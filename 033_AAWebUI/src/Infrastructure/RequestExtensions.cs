/*
 * Treats a request as proxied when its Params hold a non-blank HTTP_X_MS_PROXY value; a null
 * request gives false.
 */
using System.Web; 

namespace AAWebUI.Infrastructure
{
	internal static class RequestExtensions
	{
		private const string MsAdProxyParamName = "HTTP_X_MS_PROXY";
		public static bool IsAzureAdProxy(this HttpRequestBase request)
		{
			return !string.IsNullOrWhiteSpace(request?.Params[MsAdProxyParamName]);
		}
	}
}
