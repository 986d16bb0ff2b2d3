using Cyverex.Api.Core.Contracts.Security.Xml;
using Microsoft.Owin.Security;

namespace Cyverex.Api.OAuth.WindowsIntegrated
{
	/// <summary>
	/// Sign-in through the Windows authentication server: its endpoint, and the format of the code it hands back.
	/// </summary>
	internal sealed class WindowsIntegratedAuthenticationOptions : AuthenticationOptions
	{
		public WindowsIntegratedAuthenticationOptions()
			: base(OAuthConstants.AuthenticationTypes.Windows)
		{
		}

		public string AuthenticationEndpoint { get; set; }

		public ISecureDataFormat<XmlPrincipal> CodeDataFormat { get; set; }

		public string SignInAsAuthenticationType { get; set; }
	}
}
