/*
 * String constants for the account login and logout routes and the query parameter names they use.
 */
namespace Cyverex.ServiceManager.Authorization;

internal static class AuthConstants
{
	public const string LoginUrl = "/account/login";

	public const string LogoutUrl = "/account/logout";

	public const string LoginReturnUrlParameter = "returnUrl";

	public const string LoginHintParameter = "login_hint";
}
