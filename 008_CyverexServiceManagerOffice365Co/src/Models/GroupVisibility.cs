/*
 * Three group visibility strings, in lowercase camel case unlike GroupType's values.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models;

public static class GroupVisibility
{
	public const string Private = "private";
	public const string Public = "public";
	public const string HiddenMembership = "hiddenMembership";
}
