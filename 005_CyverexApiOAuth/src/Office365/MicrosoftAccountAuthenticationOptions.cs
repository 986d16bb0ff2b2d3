namespace Cyverex.Api.OAuth
{
	/// <summary>
	/// The Microsoft account sign-in options with the endpoints the O365 handler reads from its options (the served
	/// Microsoft.Owin.Security.MicrosoftAccount 3.0.1 keeps them inside its own handler). Declared in this namespace
	/// so that 005's files, which import Microsoft.Owin.Security.MicrosoftAccount, use it.
	/// </summary>
	internal sealed class MicrosoftAccountAuthenticationOptions : Microsoft.Owin.Security.MicrosoftAccount.MicrosoftAccountAuthenticationOptions
	{
		public string AuthorizationEndpoint { get; set; }

		public string TokenEndpoint { get; set; }

		public string UserInformationEndpoint { get; set; }
	}
}
