namespace Cyverex.Api.OAuth
{
	/// <summary>
	/// The OAuth server's texts (its resource file is not in the sources; each text says what its name says).
	/// </summary>
	internal static class Strings
	{
		/// <summary>
		/// A page that posts the code to the token path at once: {0} token path, {1} state, {2} grant type, {3} code,
		/// {4} redirect URI.
		/// </summary>
		internal const string CodeResponseFormPost =
			"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{0}\">" +
			"<input type=\"hidden\" name=\"state\" value=\"{1}\"/><input type=\"hidden\" name=\"grant_type\" value=\"{2}\"/>" +
			"<input type=\"hidden\" name=\"code\" value=\"{3}\"/><input type=\"hidden\" name=\"redirect_uri\" value=\"{4}\"/>" +
			"</form></body></html>";

		internal const string IdentityNotFoundOrInvalidCredentials = "The identity was not found or the credentials are invalid.";

		internal const string InvalidClientCredentialsError = "The client credentials are invalid.";

		internal const string Office365AuthenticationTypeNotEnabledError = "Office 365 authentication is not enabled.";
	}
}
