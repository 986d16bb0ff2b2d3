/*
 * String constants for three principal kinds: user, group and service principal.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models;

public static class PrincipalType
{
	public const string User = "User";
	public const string Group = "Group";
	public const string ServicePrincipal = "ServicePrincipal";
}
