using System.Net.Http;

namespace Cyverex.Api.OAuth.Office365
{
	internal sealed partial class O365AuthenticationMiddleware
	{
		/// <summary>
		/// The back channel's handler: the one the options give, or the default one.
		/// </summary>
		private HttpMessageHandler GetHttpMessageHandler()
		{
			return Options.BackchannelHttpHandler ?? new WebRequestHandler();
		}
	}
}
